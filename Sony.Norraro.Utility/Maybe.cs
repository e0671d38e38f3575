/*
 * Extension helpers that parse strings into nullable or fallback values, escape text for MySQL,
 * and cut date ranges and lists into chunks. The OrDefault parsers give null for any text that
 * does not parse, and ToIntOrFallback and ToDateTimeOrFallback put a fallback over their OrDefault
 * siblings with ??.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;

namespace Sony.Norraro.Utility
{
    public static class Maybe
    {
        public static int? ToIntOrDefault(this string value)
        {
            return int.TryParse(value, out var result) ? result : (int?)null;
        }

        public static int ToIntOrFallback(this string value, int defaultValue)
        {
            return ToIntOrDefault(value) ?? defaultValue;
        }

        public static bool ToBoolOrFallback(string value, bool defaultValue)
        {
            return bool.TryParse(value, out var result) ? result : defaultValue;
        }

        public static DateTime? ToDateTimeOrDefault(this string value)
        {
            // Parsed with the invariant culture, so month-first text such as 03/04/2020 reads as
            // March 4 whatever the machine's locale.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : (DateTime?)null;
        }

        public static DateTime ToDateTimeOrFallback(this string value, DateTime fallback)
        {
            return ToDateTimeOrDefault(value) ?? fallback;
        }

        public static TEnum? ToEnumOrDefault<TEnum>(this string value) where TEnum : struct
        {
            // Enum.TryParse also accepts numeric text such as "99", so IsDefined turns away
            // numbers that have no named member; names match ignoring case.
            return Enum.TryParse(value, true, out TEnum result) && Enum.IsDefined(typeof(TEnum), result) ? result : (TEnum?)null;
        }

        public static long? ToLongOrDefault(this string value)
        {
            return long.TryParse(value, out var result) ? result : (long?)null;
        }

        public static string ToCommaSeparated(this string csv)
        {
            // Parts are trimmed and blank ones dropped, so " a, ,b " gives 'a','b', and null or
            // blank input gives an empty string.
            return ToCommaSeparated((csv ?? string.Empty).Split(',').Select(part => part.Trim()).Where(part => part.Length > 0));
        }

        public static string ToCommaSeparated(this IEnumerable<string> values)
        {
            return string.Join(",", values.Select(value => "'" + MySqlHelper.EscapeString(value) + "'"));
        }

        public static string ToSingleString(this string value)
        {
            return MySqlHelper.EscapeString(value ?? string.Empty);
        }

        public static IEnumerable<(DateTime From, DateTime To)> ToDateRange(DateTime start, DateTime end, int days)
        {
            // Yields windows of days length, the last clipped to end: days 4 from day 1 to day 10
            // gives 1–4, 5–8, 9–10. Each window keeps the start's time of day; days must be at
            // least 1, since 0 never advances from.
            for (var from = start; from <= end; from = from.AddDays(days))
            {
                var to = from.AddDays(days - 1);
                yield return (from, to < end ? to : end);
            }
        }

        public static string AddLimitIfNeeded(this string sql, int? offset, int? limit)
        {
            if (!limit.HasValue)
            {
                return sql;
            }

            // Uses MySQL's "LIMIT offset, count" form with offset 0 when null, so limit 50 alone
            // gives " LIMIT 0, 50".
            return sql + $" LIMIT {offset ?? 0}, {limit.Value}";
        }

        public static IEnumerable<List<T>> SplitList<T>(List<T> list, int size)
        {
            for (var i = 0; i < list.Count; i += size)
            {
                // The last chunk holds the rest: 10 items at size 4 give 4, 4, 2. Size must be at
                // least 1.
                yield return list.GetRange(i, Math.Min(size, list.Count - i));
            }
        }
    }
}
