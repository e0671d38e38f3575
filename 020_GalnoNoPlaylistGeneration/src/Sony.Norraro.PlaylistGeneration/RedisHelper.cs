/*
 * Turns ints, bools and strings into UTF-16 text bytes and back, so each value is stored as its
 * printed form; for example, GetByteArray(42) gives the four bytes of the text "42".
 */
using System.Text;

namespace Sony.Norraro.PlaylistGeneration
{
    internal class RedisHelper
    {
        public static int GetInt(byte[] bytes)
        {
            // Throws a FormatException when the decoded text is not an integer.
            return int.Parse(Encoding.Unicode.GetString(bytes));
        }
        public static string GetString(byte[] bytes)
        {
            return Encoding.Unicode.GetString(bytes);
        }
        public static bool GetBool(byte[] bytes)
        {
            return bool.Parse(Encoding.Unicode.GetString(bytes));
        }
        public static byte[] GetByteArray(string str)
        {
            return Encoding.Unicode.GetBytes(str);
        }
        public static byte[] GetByteArray(int i)
        {
            return Encoding.Unicode.GetBytes(i.ToString());
        }
    }
}
