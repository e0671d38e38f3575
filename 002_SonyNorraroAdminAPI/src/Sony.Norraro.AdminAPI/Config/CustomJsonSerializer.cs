/*
 * Serializer used by the container that writes camel-case property names and indented JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Sony.Norraro.AdminAPI.Config
{
    public sealed class CustomJsonSerializer : JsonSerializer
    {
        public CustomJsonSerializer()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver();
            Formatting = Formatting.Indented;
        }
    }
}
