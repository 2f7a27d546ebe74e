/*
 * Schedules one run a day at a fixed hour and minute, working out the first delay from the current
 * local time of day.
 */
using System;
using TorraTra.Properties;

namespace TorraTra.Model.Periods
{
    public class Daily : Period
    {
        private readonly int hour;
        private readonly int minutes;

        public Daily(int hour, int minutes) : base(PeriodType.Daily)
        {
            this.hour = hour;
            this.minutes = minutes;
        }

        public override string ToString()
        {
            return $"{Resources.PeriodCfgEveryday} {Resources.PeriodCfgAt} {hour:D2}:{minutes:D2} {Resources.PeriodCfgHours}";
        }

        public override TimeSpan DueTime
        {
            get
            {
                TimeSpan dueTime = default;
                DateTime now = DateTime.Now;
                // Milliseconds of the current time are dropped, so the computed delay can run up
                // to one second long.
                TimeSpan currentTimeOfDay = new TimeSpan(now.Hour, now.Minute, now.Second);
                TimeSpan userCfgUpdateTime = new TimeSpan(hour, minutes, 0);

                // Equal times give a zero delay. Example: at 22:30:00 with 06:15 configured, the
                // delay is 06:15 + (24:00 − 22:30) = 7 h 45 min.
                if (userCfgUpdateTime.CompareTo(currentTimeOfDay) >= 0)
                {
                    dueTime = userCfgUpdateTime.Subtract(currentTimeOfDay);
                }
                else
                {
                    dueTime = userCfgUpdateTime.Add(TimeSpan.FromDays(1).Subtract(currentTimeOfDay));
                }
                return dueTime;
            }
        }

        public override TimeSpan Periodicity => TimeSpan.FromDays(1);
    }
}
