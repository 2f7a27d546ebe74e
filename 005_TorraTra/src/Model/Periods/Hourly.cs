/*
 * Repeats every given number of hours and waits one full interval before the first run. The
 * display text uses the singular form when the count is 1.
 */
using System;
using TorraTra.Properties;

namespace TorraTra.Model.Periods
{
    public class Hourly : Period
    {
        private int hours;
        public Hourly(int hours) : base(PeriodType.Hourly)
        {
            this.hours = hours;
        }

        public override string ToString()
        {
            return hours != 1 ? $"{Resources.PeriodCfgEveryHours} {hours} {Resources.PeriodCfgHours}" : $"{Resources.PeriodCfgEveryHours} {Resources.PeriodCfgHour}";
        }

        public override TimeSpan DueTime => TimeSpan.FromHours(hours);

        public override TimeSpan Periodicity => TimeSpan.FromHours(hours);
        
    }
}
