/*
 * Abstract base for schedules. Each subclass supplies DueTime, the wait before the first run, and
 * Periodicity, the gap between runs, and records its kind in Type.
 */
using TorraTra.Helpers;
using System.Xml.Serialization;
using System;

namespace TorraTra.Model.Periods
{
    /// <summary>
    /// Base class for potential subclasses of interval determinations.
    /// </summary>
    public abstract class Period
    {

        public abstract TimeSpan DueTime { get; }
        public abstract TimeSpan Periodicity { get; }
        public PeriodType Type { get; set; }
        public Period(PeriodType type)
        {
            Type = type;
        }
    }
}
