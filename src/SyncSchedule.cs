using System;
using System.Globalization;

namespace MouseMileage
{
    /// <summary>
    /// The ranking's day is Korea's (UTC+9, no daylight saving). Automatic syncs pause from 23:59:00
    /// to 00:01:00 there while the daily boards roll over; manual syncs still go.
    /// </summary>
    public static class SyncSchedule
    {
        static readonly TimeSpan QuietStart = new TimeSpan(23, 59, 0), QuietEnd = new TimeSpan(0, 1, 0);

        public static DateTime Korea(DateTime utc) { return DateTime.SpecifyKind(utc, DateTimeKind.Unspecified).AddHours(9); }

        public static string Day(DateTime utc) { return Korea(utc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        public static string Monday(DateTime utc)
        {
            DateTime day = Korea(utc).Date;
            return day.AddDays(-(((int)day.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static bool AutomaticAllowed(DateTime utc)
        {
            TimeSpan time = Korea(utc).TimeOfDay;
            return time >= QuietEnd && time < QuietStart;
        }

        /// <summary>
        /// For example 23:59:30 in Korea gives 00:01:00 of the next Korean day, in UTC.
        /// </summary>
        public static DateTime NextAllowed(DateTime t)
        {
            if (AutomaticAllowed(t)) return t;
            DateTime korea = Korea(t);
            DateTime end = korea.Date.AddDays(korea.TimeOfDay >= QuietStart ? 1 : 0) + QuietEnd;
            return DateTime.SpecifyKind(end.AddHours(-9), t.Kind);
        }
    }
}
