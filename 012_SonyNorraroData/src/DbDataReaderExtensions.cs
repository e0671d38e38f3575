/*
 * Adds name-based reads to DbDataReader: each method looks up the column's ordinal and converts
 * its value with Convert. Plain getters such as GetInt32 fail on a NULL column. The OrDefault
 * forms return null instead, and the OrFallback forms replace null with a given value.
 */
using System;
using System.Data.Common;

namespace Sony.Norraro.Database
{
    public static class DbDataReaderExtensions
    {
        public static bool IsDBNull(this DbDataReader reader, string name)
        {
            return reader.IsDBNull(reader.GetOrdinal(name));
        }

        /// <summary>
        /// NULL gives null, and any other value is turned into text, so a numeric 42 comes back as
        /// "42".
        /// </summary>
        public static string GetString(this DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal));
        }

        /// <summary>
        /// There is no NULL check here: Convert.ToInt32 throws on a DBNull value, so nullable
        /// columns need GetIntOrDefault.
        /// </summary>
        public static int GetInt32(this DbDataReader reader, string name)
        {
            return Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)));
        }

        public static long GetLong(this DbDataReader reader, string name)
        {
            return Convert.ToInt64(reader.GetValue(reader.GetOrdinal(name)));
        }

        public static bool GetBoolean(this DbDataReader reader, string name)
        {
            return Convert.ToBoolean(reader.GetValue(reader.GetOrdinal(name)));
        }

        public static DateTime GetDateTime(this DbDataReader reader, string name)
        {
            return Convert.ToDateTime(reader.GetValue(reader.GetOrdinal(name)));
        }

        /// <summary>
        /// Only labels the value as UTC; the clock reading is not shifted.
        /// </summary>
        public static DateTime GetUtcDateTime(this DbDataReader reader, string name)
        {
            return DateTime.SpecifyKind(reader.GetDateTime(name), DateTimeKind.Utc);
        }

        /// <summary>
        /// Returns null for NULL, and otherwise the GetInt32 conversion.
        /// </summary>
        public static int? GetIntOrDefault(this DbDataReader reader, string name)
        {
            return reader.IsDBNull(name) ? (int?)null : reader.GetInt32(name);
        }

        public static long? GetLongOrDefault(this DbDataReader reader, string name)
        {
            return reader.IsDBNull(name) ? (long?)null : reader.GetLong(name);
        }

        public static float? GetFloatOrDefault(this DbDataReader reader, string name)
        {
            // Converts with Convert.ToSingle, so a double column loses precision to float.
            return reader.IsDBNull(name) ? (float?)null : Convert.ToSingle(reader.GetValue(reader.GetOrdinal(name)));
        }

        public static DateTime? GetDateTimeOrDefault(this DbDataReader reader, string name)
        {
            return reader.IsDBNull(name) ? (DateTime?)null : reader.GetDateTime(name);
        }

        public static DateTime? GetUtcDateTimeOrDefault(this DbDataReader reader, string name)
        {
            return reader.IsDBNull(name) ? (DateTime?)null : reader.GetUtcDateTime(name);
        }

        /// <summary>
        /// A NULL column yields fallback, which is 0 unless another value is given; a stored 7
        /// yields 7.
        /// </summary>
        public static int GetIntOrFallback(this DbDataReader reader, string name, int fallback = 0)
        {
            return reader.GetIntOrDefault(name) ?? fallback;
        }

        public static long GetLongOrFallback(this DbDataReader reader, string name, long fallback)
        {
            return reader.GetLongOrDefault(name) ?? fallback;
        }

        public static double GetDoubleOrFallback(this DbDataReader reader, string name, double fallback)
        {
            // Follows the same pattern for double: NULL gives fallback, which has no default here.
            return reader.IsDBNull(name) ? fallback : Convert.ToDouble(reader.GetValue(reader.GetOrdinal(name)));
        }
    }
}
