/*
 * Uses each property name in lower case as its JSON key, so AlbumName becomes albumname.
 */
using Newtonsoft.Json.Serialization;

namespace Sony.Norraro.Search.Json
{
    public class LowercaseContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            return propertyName.ToLower();
        }
    }
}
