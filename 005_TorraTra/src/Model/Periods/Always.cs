/*
 * Represents the always-on schedule. Its start delay and interval are both -1 ms
 * (Timeout.Infinite), the same as Never, so only Type and the display text differ.
 */
using System;
using System.Threading;
using TorraTra.Properties;

namespace TorraTra.Model.Periods
{
    public class Always : Period
    {
        public Always() : base(PeriodType.Always)
        {
        }

        public override string ToString()
        {
            return Resources.PeriodCfgAlways;
        }

        public override TimeSpan DueTime => new TimeSpan(0, 0, 0, 0, Timeout.Infinite);

        public override TimeSpan Periodicity => new TimeSpan(0, 0, 0, 0, Timeout.Infinite);
    }
}
