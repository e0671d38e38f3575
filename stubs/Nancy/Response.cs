// Stands in for Nancy 1.x: Response and its conversions, IResponseFormatter extensions, ISerializer, Nancy.Responses, Nancy.Json and the Negotiator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Nancy.Responses;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nancy
{
    public class Response
    {
        public Response()
        {
            ContentType = "text/html";
            StatusCode = HttpStatusCode.OK;
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Contents = _ => { };
        }

        public string ContentType { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public Action<Stream> Contents { get; set; }

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };
        public static implicit operator Response(int statusCode) => new Response { StatusCode = (HttpStatusCode)statusCode };
        public static implicit operator Response(string contents) => new Response { ContentType = "text/html; charset=utf-8", Contents = StringContents(contents) };

        protected static Action<Stream> StringContents(string contents) => stream =>
        {
            var bytes = Encoding.UTF8.GetBytes(contents ?? string.Empty);
            stream.Write(bytes, 0, bytes.Length);
        };
    }

    public static class ResponseExtensions
    {
        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }

        public static Response WithStatusCode(this Response response, HttpStatusCode statusCode)
        {
            response.StatusCode = statusCode;
            return response;
        }
    }

    public interface ISerializer
    {
        bool CanSerialize(string contentType);
        void Serialize<TModel>(string contentType, TModel model, Stream outputStream);
    }

    public interface IResponseFormatter
    {
        NancyContext Context { get; }
        string RootPath { get; }
        IEnumerable<ISerializer> Serializers { get; }
    }

    public sealed class DefaultResponseFormatter : IResponseFormatter
    {
        public DefaultResponseFormatter(NancyContext context) { Context = context; }
        public NancyContext Context { get; }
        public string RootPath => Context?.RootPath ?? AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// This stub offers one JSON serializer, so the First call in AsJson always finds it.
        /// Nancy's formatter exposes the serializers registered with the application instead.
        /// </summary>
        public IEnumerable<ISerializer> Serializers => new ISerializer[] { Context?.JsonSerializer ?? new DefaultJsonSerializer() };

        public Response AsJson<TModel>(TModel model, HttpStatusCode statusCode = HttpStatusCode.OK) => FormatterExtensions.AsJson(this, model, statusCode);
        public Response AsText(string contents, string contentType) => FormatterExtensions.AsText(this, contents, contentType);
        public Response AsFile(string applicationRelativeFilePath) => FormatterExtensions.AsFile(this, applicationRelativeFilePath);
        public Response FromStream(Stream stream, string contentType) => FormatterExtensions.FromStream(this, stream, contentType);
    }

    public static class FormatterExtensions
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".txt"] = "text/plain", [".html"] = "text/html", [".htm"] = "text/html", [".css"] = "text/css", [".js"] = "application/javascript",
            [".json"] = "application/json", [".xml"] = "application/xml", [".csv"] = "text/csv", [".png"] = "image/png", [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".svg"] = "image/svg+xml", [".pdf"] = "application/pdf"
        };

        public static Response AsJson<TModel>(this IResponseFormatter formatter, TModel model, HttpStatusCode statusCode = HttpStatusCode.OK) =>
            new JsonResponse(model, formatter.Serializers.First(s => s.CanSerialize("application/json"))) { StatusCode = statusCode };

        public static Response AsText(this IResponseFormatter formatter, string contents, string contentType) =>
            new Response { ContentType = contentType, Contents = s => { var b = Encoding.UTF8.GetBytes(contents ?? string.Empty); s.Write(b, 0, b.Length); } };

        public static Response AsFile(this IResponseFormatter formatter, string applicationRelativeFilePath)
        {
            var root = Path.GetFullPath(formatter.RootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(root, applicationRelativeFilePath ?? string.Empty));
            if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path)) return HttpStatusCode.NotFound;
            return new Response
            {
                ContentType = MimeTypes.TryGetValue(Path.GetExtension(path), out var type) ? type : "application/octet-stream",
                Contents = s => { using (var f = File.OpenRead(path)) f.CopyTo(s); }
            };
        }

        public static Response FromStream(this IResponseFormatter formatter, Stream stream, string contentType) =>
            new Response { ContentType = contentType, Contents = s => { if (stream == null) return; using (stream) stream.CopyTo(s); } };
    }
}

namespace Nancy.Responses
{
    public class JsonResponse : Response
    {
        public JsonResponse(object model, ISerializer serializer)
        {
            ContentType = "application/json; charset=utf-8";
            Contents = s => serializer.Serialize("application/json", model, s);
        }
    }

    public class RedirectResponse : Response
    {
        public RedirectResponse(string location)
        {
            // The status is always 303 here. Nancy's RedirectResponse also takes a redirect type
            // that can give 301 or 307 instead.
            StatusCode = HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }
    }

    public class DefaultJsonSerializer : ISerializer
    {
        public DefaultJsonSerializer() : this(null) { }

        internal DefaultJsonSerializer(JsonSerializer serializer)
        {
            // This stub serialises with Json.NET and camel-case property names, and does not read
            // JsonSettings.MaxJsonLength. Nancy 1.x's DefaultJsonSerializer uses its own built-in
            // JavaScriptSerializer, which does apply that limit.
            Serializer = serializer ?? JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
        }

        internal JsonSerializer Serializer { get; }

        public bool CanSerialize(string contentType) => contentType != null && contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;

        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            using (var writer = new StreamWriter(outputStream, new UTF8Encoding(false), 4096, true))
                Serializer.Serialize(writer, model);
        }
    }
}

namespace Nancy.Responses.Negotiation
{
    public class Negotiator
    {
        public Negotiator(NancyContext context) { Context = context; }

        public NancyContext Context { get; }

        internal object Model { get; private set; }

        /// <summary>
        /// Only the model is recorded in this stub. Nancy's Negotiator also has methods that set
        /// the view, status code, headers and per-media-range models.
        /// </summary>
        public Negotiator WithModel(object model)
        {
            Model = model;
            return this;
        }
    }
}

namespace Nancy.Json
{
    public static class JsonSettings
    {
        public static int MaxJsonLength { get; set; } = 102400;
    }
}
