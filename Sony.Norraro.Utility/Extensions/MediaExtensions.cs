using MySql.Data.MySqlClient;

namespace Sony.Norraro.Utility.Extensions
{
    public static class MediaExtensions
    {
        public static string ToSingleString(this string value)
        {
            return MySqlHelper.EscapeString(value ?? string.Empty);
        }
    }
}
