/*
 * Repeats every given number of minutes and waits one full interval before the first run. The
 * display text uses the singular form when the count is 1.
 */
using System;
using TorraTra.Properties;

namespace TorraTra.Model.Periods
{
    public class Minutely : Period
    {
        private int minutes;
        public Minutely(int minutes) : base(PeriodType.Minutely)
        {
            this.minutes = minutes;
        }

        public override string ToString()
        {
            return minutes != 1 ? $"{Resources.PeriodCfgEveryMinutes} {minutes} {Resources.PeriodCfgMinutes}" : $"{Resources.PeriodCfgEveryMinutes} {Resources.PeriodCfgMinute}";
        }

        public override TimeSpan DueTime => TimeSpan.FromMinutes(minutes);

        public override TimeSpan Periodicity => TimeSpan.FromMinutes(minutes);
    }
}
