using System;
using System.Globalization;

namespace Sony.Norraro.Utility.Extensions
{
    public static class DateTimeExtensions
    {
        public static string ToNeutralShortDateString(this DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
