/*
 * Date helpers: an invariant yyyy-MM-dd string, and an inclusive day-by-day range that ignores the
 * time of day and is empty when from falls after to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sony.Norraro.Utility.Extensions
{
    public static class DateTimeExtensions
    {
        public static string ToNeutralShortDateString(this DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static IEnumerable<DateTime> GetDateRangeTo(this DateTime from, DateTime to)
        {
            for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
            {
                yield return day;
            }
        }
    }
}
