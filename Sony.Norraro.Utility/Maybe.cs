using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace Sony.Norraro.Utility
{
    public static class Maybe
    {
        public static string ToCommaSeparated(this string csv)
        {
            return ToCommaSeparated((csv ?? string.Empty).Split(',').Select(part => part.Trim()).Where(part => part.Length > 0));
        }

        public static string ToCommaSeparated(this IEnumerable<string> values)
        {
            return string.Join(",", values.Select(value => "'" + MySqlHelper.EscapeString(value) + "'"));
        }

        public static string AddLimitIfNeeded(this string sql, int? offset, int? limit)
        {
            if (!limit.HasValue)
            {
                return sql;
            }

            return sql + $" LIMIT {offset ?? 0}, {limit.Value}";
        }
    }
}
