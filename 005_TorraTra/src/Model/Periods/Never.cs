/*
 * Represents the disabled schedule. Its start delay and interval are both -1 ms
 * (Timeout.Infinite), identical to Always, so only Type and the display text differ.
 */
using System;
using System.Threading;
using TorraTra.Properties;

namespace TorraTra.Model.Periods
{
    public class Never : Period
    {
        public Never() : base(PeriodType.Never)
        {
        }

        public override string ToString()
        {
            return Resources.PeriodCfgNever;
        }


        public override TimeSpan DueTime => new TimeSpan(0, 0, 0, 0, Timeout.Infinite);
        
      
        public override TimeSpan Periodicity => new TimeSpan(0, 0, 0, 0, Timeout.Infinite);
        
    }
}
