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

        public static string GetString(this DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal));
        }

        public static int GetInt32(this DbDataReader reader, string name)
        {
            return Convert.ToInt32(reader.GetValue(reader.GetOrdinal(name)));
        }

        public static bool GetBoolean(this DbDataReader reader, string name)
        {
            return Convert.ToBoolean(reader.GetValue(reader.GetOrdinal(name)));
        }

        public static int? GetIntOrDefault(this DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(reader.GetValue(ordinal));
        }

        public static long? GetLongOrDefault(this DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? (long?)null : Convert.ToInt64(reader.GetValue(ordinal));
        }
    }
}
