// Stands in for Nancy.Metadata.Swagger: SwaggerRouteMetadata, the fluent builders, a schema builder and SwaggerDocsModuleBase serving Swagger 2.0 JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nancy.Metadata.Swagger.Annotations;
using Nancy.Metadata.Swagger.Attributes;
using Nancy.Metadata.Swagger.Core;
using Nancy.Metadata.Swagger.Model;
using Nancy.Metadata.Swagger.Specification.Builders;
using Nancy.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Nancy.Metadata.Swagger.Model
{
    public class SwaggerEndpointInfo
    {
        public string Description { get; set; }
        public List<string> Tags { get; } = new List<string>();
        public List<SwaggerRequestParameter> Parameters { get; } = new List<SwaggerRequestParameter>();
        public SortedDictionary<int, SwaggerResponseInfo> Responses { get; } = new SortedDictionary<int, SwaggerResponseInfo>();
    }

    public class SwaggerRequestParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Example { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public Type ModelType { get; set; }
    }

    public class SwaggerResponseInfo
    {
        public string Description { get; set; }
        public Type ModelType { get; set; }
    }
}

namespace Nancy.Metadata.Swagger.Core
{
    public class SwaggerRouteMetadata
    {
        public SwaggerRouteMetadata(RouteDescription description)
        {
            Name = description.Name;
            Path = description.Path;
            Method = description.Method.ToLowerInvariant();
            Info = new SwaggerEndpointInfo();
        }

        public string Name { get; }
        public string Path { get; }
        public string Method { get; }
        public SwaggerEndpointInfo Info { get; set; }
    }
}

namespace Nancy.Metadata.Swagger.Fluent
{
    public struct SwaggerArgument<T>
    {
        public SwaggerArgument(T value) { Value = value; }
        public T Value { get; }
        public static implicit operator SwaggerArgument<T>(T value) => new SwaggerArgument<T>(value);
    }

    public static class SwaggerRouteMetadataExtensions
    {
        public static SwaggerRouteMetadata With(this SwaggerRouteMetadata metadata, Func<SwaggerEndpointInfo, SwaggerEndpointInfo> info)
        {
            metadata.Info = info(metadata.Info ?? new SwaggerEndpointInfo()) ?? metadata.Info;
            return metadata;
        }

        public static SwaggerRouteMetadata With(this RouteDescription description, Func<SwaggerEndpointInfo, SwaggerEndpointInfo> info) =>
            new SwaggerRouteMetadata(description).With(info);
    }

    public static class SwaggerEndpointInfoExtensions
    {
        public static SwaggerEndpointInfo WithDescription(this SwaggerEndpointInfo info, string description, params string[] tags)
        {
            info.Description = description;
            info.Tags.AddRange((tags ?? new string[0]).Where(t => t != null));
            return info;
        }

        public static SwaggerEndpointInfo WithRequestParameter(this SwaggerEndpointInfo info, string name, string type = "string", string example = null, bool required = true, string description = null, string paramType = "path")
        {
            info.Parameters.Add(new SwaggerRequestParameter { Name = name, Type = type, Example = example, Required = required, Description = description, Location = paramType ?? "path" });
            return info;
        }

        public static SwaggerEndpointInfo WithRequestParameter(this SwaggerEndpointInfo info, string name, string type, SwaggerArgument<string> parameterType, string example = null, bool required = true, string description = null) =>
            info.WithRequestParameter(name, type, example, required, description, parameterType.Value);

        public static SwaggerEndpointInfo WithRequestParameter(this SwaggerEndpointInfo info, string name, string type, string description, SwaggerArgument<bool> isRequired) =>
            info.WithRequestParameter(name, type, null, isRequired.Value, description);

        public static SwaggerEndpointInfo WithRequestModel<T>(this SwaggerEndpointInfo info, string name = "body", string description = null, bool required = true, string loc = "body")
        {
            info.Parameters.Add(new SwaggerRequestParameter { Name = name, Required = required, Description = description, Location = loc ?? "body", ModelType = typeof(T) });
            return info;
        }

        public static SwaggerEndpointInfo WithRequestModel<T>(this SwaggerEndpointInfo info, string name, string description, bool required, SwaggerArgument<string> parameterName) =>
            info.WithRequestModel<T>(name, description, required, parameterName.Value);

        public static SwaggerEndpointInfo WithResponse(this SwaggerEndpointInfo info, HttpStatusCode statusCode, string description) => info.WithResponse((int)statusCode, description);

        public static SwaggerEndpointInfo WithResponse(this SwaggerEndpointInfo info, int statusCode, string description)
        {
            Response(info, statusCode).Description = description;
            return info;
        }

        public static SwaggerEndpointInfo WithDefaultResponse<T>(this SwaggerEndpointInfo info) => info.WithResponseModel<T>(HttpStatusCode.OK);

        public static SwaggerEndpointInfo WithResponseModel<T>(this SwaggerEndpointInfo info, HttpStatusCode statusCode)
        {
            Response(info, (int)statusCode).ModelType = typeof(T);
            return info;
        }

        private static SwaggerResponseInfo Response(SwaggerEndpointInfo info, int statusCode)
        {
            if (!info.Responses.TryGetValue(statusCode, out var response)) info.Responses[statusCode] = response = new SwaggerResponseInfo();
            return response;
        }
    }
}

namespace Nancy.Metadata.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public class SwaggerDescriptionAttribute : Attribute
    {
        public SwaggerDescriptionAttribute(string description) { Description = description; }
        public string Description { get; }
    }
}

namespace Nancy.Metadata.Swagger.Attributes
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SwaggerIgnoreAttribute : Attribute { }
}

namespace Nancy.Metadata.Swagger.Specification.Builders
{
    public class SwaggerSchemaBuilder
    {
        private readonly IContractResolver resolver;
        private readonly Dictionary<Type, string> names = new Dictionary<Type, string>();

        public SwaggerSchemaBuilder(IContractResolver resolver) { this.resolver = resolver ?? new CamelCasePropertyNamesContractResolver(); }

        public JObject Definitions { get; } = new JObject();

        public JObject Schema(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(char) || type == typeof(Uri) || type == typeof(TimeSpan)) return Simple("string");
            if (type == typeof(bool)) return Simple("boolean");
            if (type.IsEnum || type == typeof(int) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte)) return Simple("integer", "int32");
            if (type == typeof(long) || type == typeof(uint) || type == typeof(ulong)) return Simple("integer", "int64");
            if (type == typeof(float)) return Simple("number", "float");
            if (type == typeof(double) || type == typeof(decimal)) return Simple("number", "double");
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return Simple("string", "date-time");
            if (type == typeof(Guid)) return Simple("string", "uuid");
            if (type == typeof(byte[])) return Simple("string", "byte");
            if (typeof(System.IO.Stream).IsAssignableFrom(type)) return Simple("string", "binary");
            if (type == typeof(object)) return Simple("object");
            switch (resolver.ResolveContract(type))
            {
                case JsonDictionaryContract d: return new JObject { ["type"] = "object", ["additionalProperties"] = Schema(d.DictionaryValueType ?? typeof(object)) };
                case JsonArrayContract a: return new JObject { ["type"] = "array", ["items"] = Schema(a.CollectionItemType ?? typeof(object)) };
                case JsonObjectContract o: return new JObject { ["$ref"] = "#/definitions/" + Define(type, o) };
                case JsonStringContract _: return Simple("string");
                default: return Simple("object");
            }
        }

        private string Define(Type type, JsonObjectContract contract)
        {
            if (names.TryGetValue(type, out var name)) return name;
            var baseName = Name(type);
            name = baseName;
            for (var i = 2; names.ContainsValue(name); i++) name = baseName + i;
            names[type] = name;
            var properties = new JObject();
            var definition = new JObject { ["type"] = "object", ["properties"] = properties };
            var description = type.GetCustomAttributes(typeof(SwaggerDescriptionAttribute), true).OfType<SwaggerDescriptionAttribute>().FirstOrDefault();
            if (description != null) definition["description"] = description.Description;
            Definitions[name] = definition;
            foreach (var p in contract.Properties.Where(p => !p.Ignored && p.Readable && p.PropertyType != null))
            {
                var attributes = p.AttributeProvider?.GetAttributes(true) ?? new List<Attribute>();
                if (attributes.OfType<SwaggerIgnoreAttribute>().Any()) continue;
                var schema = Schema(p.PropertyType);
                var text = attributes.OfType<SwaggerDescriptionAttribute>().FirstOrDefault()?.Description;
                if (text != null && schema["$ref"] == null) schema["description"] = text;
                properties[p.PropertyName] = schema;
            }
            return name;
        }

        private static string Name(Type type) => !type.IsGenericType ? type.Name :
            type.Name.Substring(0, type.Name.IndexOf('`')) + "Of" + string.Join("And", type.GetGenericArguments().Select(Name));

        private static JObject Simple(string type, string format = null)
        {
            var schema = new JObject { ["type"] = type };
            if (format != null) schema["format"] = format;
            return schema;
        }
    }
}

namespace Nancy.Metadata.Swagger.Modules
{
    public abstract class SwaggerDocsModuleBase : NancyModule
    {
        private readonly IRouteCacheProvider routeCacheProvider;
        private readonly string title, apiVersion, host, apiBaseUrl;
        private readonly string[] schemes;

        protected SwaggerDocsModuleBase(IRouteCacheProvider routeCacheProvider, string docsLocation, string title, string apiVersion, string host, string apiBaseUrl, params string[] schemes)
            : base(docsLocation)
        {
            this.routeCacheProvider = routeCacheProvider;
            this.title = title;
            this.apiVersion = apiVersion;
            this.host = host;
            this.apiBaseUrl = apiBaseUrl;
            this.schemes = schemes ?? new string[0];
            Get["/"] = _ =>
            {
                var json = Encoding.UTF8.GetBytes(BuildDocument().ToString(Formatting.Indented));
                return new Response { ContentType = "application/json; charset=utf-8", Contents = s => s.Write(json, 0, json.Length) };
            };
        }

        private JObject BuildDocument()
        {
            var builder = new SwaggerSchemaBuilder(Context?.JsonSerializer?.Serializer.ContractResolver);
            var paths = new JObject();
            foreach (var route in routeCacheProvider.GetCache().RetrieveMetadata<SwaggerRouteMetadata>().OrderBy(r => r.Path, StringComparer.OrdinalIgnoreCase))
            {
                var path = route.Path.Replace("?}", "}");
                var item = paths[path] as JObject ?? (JObject)(paths[path] = new JObject());
                var info = route.Info ?? new SwaggerEndpointInfo();
                var operation = new JObject { ["operationId"] = route.Name, ["summary"] = info.Description ?? string.Empty, ["tags"] = new JArray(info.Tags), ["produces"] = new JArray("application/json") };
                var parameters = new JArray();
                foreach (var p in info.Parameters)
                {
                    var location = p.Location.ToLowerInvariant();
                    if (location == "path" && path.IndexOf("{" + p.Name + "}", StringComparison.OrdinalIgnoreCase) < 0) location = "query";
                    var parameter = new JObject { ["name"] = p.Name, ["in"] = location, ["required"] = location == "path" || p.Required };
                    if (p.Description != null) parameter["description"] = p.Description;
                    var schema = p.ModelType != null ? builder.Schema(p.ModelType) : Primitive(p.Type);
                    if (location == "body") parameter["schema"] = schema;
                    else foreach (var property in schema.Properties()) parameter[property.Name] = property.Value;
                    if (p.Example != null) parameter["x-example"] = p.Example;
                    parameters.Add(parameter);
                }
                operation["parameters"] = parameters;
                var responses = new JObject();
                foreach (var r in info.Responses)
                {
                    var response = new JObject { ["description"] = r.Value.Description ?? ((HttpStatusCode)r.Key).ToString() };
                    if (r.Value.ModelType != null) response["schema"] = builder.Schema(r.Value.ModelType);
                    responses[r.Key.ToString()] = response;
                }
                if (!responses.HasValues) responses["200"] = new JObject { ["description"] = "OK" };
                operation["responses"] = responses;
                item[route.Method] = operation;
            }
            var document = new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["title"] = title, ["version"] = apiVersion },
                ["host"] = host,
                ["basePath"] = apiBaseUrl,
                ["schemes"] = new JArray(schemes),
                ["paths"] = paths,
                ["definitions"] = builder.Definitions
            };
            return document;
        }

        private static JObject Primitive(string type)
        {
            switch ((type ?? "string").ToLowerInvariant())
            {
                case "int": case "int32": case "integer": return new JObject { ["type"] = "integer", ["format"] = "int32" };
                case "long": case "int64": return new JObject { ["type"] = "integer", ["format"] = "int64" };
                case "bool": case "boolean": return new JObject { ["type"] = "boolean" };
                case "double": case "float": case "decimal": case "number": return new JObject { ["type"] = "number" };
                case "date": case "datetime": case "date-time": return new JObject { ["type"] = "string", ["format"] = "date-time" };
                default: return new JObject { ["type"] = "string" };
            }
        }
    }
}
