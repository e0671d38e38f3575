/*
 * Converts any object to a Json.NET JObject, returning null for null input.
 */
using Newtonsoft.Json.Linq;

namespace Sony.Norraro.Utility.Extensions
{
    public static class ObjectExtensions
    {
        public static JObject ToJObject(this object value)
        {
            return value == null ? null : JObject.FromObject(value);
        }
    }
}
