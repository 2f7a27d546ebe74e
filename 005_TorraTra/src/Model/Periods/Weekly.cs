/*
 * Schedules a weekly run on a given weekday, hour and minute, computing the wait until the next
 * such moment in local time.
 */
using System;
using TorraTra.Properties;

namespace TorraTra.Model.Periods
{
    public class Weekly : Period
    {
        private DayOfWeek dayOfWeek;
        private int hour;
        private int minutes;
        public Weekly(DayOfWeek dayOfWeek, int hour, int minutes) : base(PeriodType.Weekly)
        {
            this.dayOfWeek = dayOfWeek;
            this.hour = hour;
            this.minutes = minutes;
        }

        public override string ToString()
        {
            return $"{Resources.PeriodCfgEveryDays} {System.Globalization.DateTimeFormatInfo.CurrentInfo.GetDayName(dayOfWeek)} {Resources.PeriodCfgAt} {hour:D2}:{minutes:D2} {Resources.PeriodCfgHours}";
        }

        /// <summary>
        /// Calcula el tiempo hasta la próxima ejecución del evento
        /// </summary>
        /// <returns>devuelve el timestpan hasta la próxima ejecución</returns>
        public override TimeSpan DueTime
        {
            get
            {
                var now = DateTime.Now;

                // En esta cadena, Domingo == 0 y Sabado == 6
                int daysUntilTarget = ((int)dayOfWeek - (int)now.DayOfWeek + 7) % 7;

                // Hora objetivo de la próxima ejecución
                var nextExecution = new DateTime(now.Year, now.Month, now.Day, hour, minutes, 0);
                // Example: a Monday (1) target on a Friday (5) gives (1 − 5 + 7) % 7 = 3 days
                // ahead; adding 7 keeps the value non-negative before the modulo.
                nextExecution = nextExecution.AddDays(daysUntilTarget);

                // Si nextExecution está en el pasado
                TimeSpan dueTime = nextExecution - now;
                // The result is negative only when the target day is today and its time has
                // passed. For a Monday 10:00 target at Monday 11:00 the run moves a week on,
                // giving 6 days 23 h.
                if (dueTime.Ticks < 0)
                {
                    dueTime = nextExecution.AddDays(7) - now;
                }
                return dueTime;
            }
        }


        public override TimeSpan Periodicity => TimeSpan.FromDays(7);

    }
}
