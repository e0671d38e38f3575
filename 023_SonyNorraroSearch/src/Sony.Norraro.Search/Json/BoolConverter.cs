/*
 * Reads and writes booleans as the JSON numbers 1 and 0 with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System;

namespace Sony.Norraro.Search.Json
{
    public class BoolConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue((bool)value ? 1 : 0);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Compares the value's text, so 1 or "1" read as true, and 0, "0" or a JSON true read
            // as false.
            return reader.Value.ToString() == "1";
        }
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }
    }
}
