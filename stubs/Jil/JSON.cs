// Stands in for Jil.JSON: (de)serializes with Newtonsoft.Json, honouring [JilDirective] names.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Jil
{
    public static class JSON
    {
        private static readonly JsonSerializerSettings _Settings = new JsonSerializerSettings
        {
            ContractResolver = new JilDirectiveContractResolver()
        };

        /// <summary>
        /// Bad JSON raises Newtonsoft's exception types here, where Jil throws its own
        /// DeserializationException.
        /// </summary>
        public static T Deserialize<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text, _Settings);
        }

        private class JilDirectiveContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var directive = member.GetCustomAttribute<JilDirectiveAttribute>();
                if (!string.IsNullOrEmpty(directive?.Name))
                {
                    property.PropertyName = directive.Name;
                }
                return property;
            }
        }
    }
}
