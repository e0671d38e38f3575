// Stands in for Nancy.LightningCache: AsCacheable, EnableLightningCache, ICacheKeyGenerator, ICacheStore and the response projections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Nancy.Bootstrapper;
using Nancy.LightningCache.CacheKey;
using Nancy.LightningCache.CacheStore;
using Nancy.LightningCache.Projection;
using Nancy.Routing;

namespace Nancy.LightningCache
{
    public class CacheableResponse : Response
    {
        private byte[] buffer;

        public CacheableResponse(Response response, DateTime expiration)
        {
            ContentType = response.ContentType;
            Headers = response.Headers;
            StatusCode = response.StatusCode;
            ReasonPhrase = response.ReasonPhrase;
            Expiration = expiration;
            Contents = stream =>
            {
                if (buffer == null)
                {
                    var memory = new MemoryStream();
                    response.Contents(memory);
                    buffer = memory.ToArray();
                }
                stream.Write(buffer, 0, buffer.Length);
            };
        }

        public DateTime Expiration { get; }
    }
}

namespace Nancy.LightningCache.CacheKey
{
    public interface ICacheKeyGenerator
    {
        string Get(Request request);
    }
}

namespace Nancy.LightningCache.CacheStore
{
    public interface ICacheStore
    {
        CachedResponse Get(string key);
        void Set(string key, NancyContext context, DateTime absoluteExpiration);
        void Remove(string key);
    }
}

namespace Nancy.LightningCache.Projection
{
    public class SerializableResponse
    {
        public SerializableResponse() { }

        public SerializableResponse(Response response, DateTime expiration)
        {
            ContentType = response.ContentType;
            Headers = new Dictionary<string, string>(response.Headers);
            StatusCode = response.StatusCode;
            Expiration = expiration;
            var memory = new MemoryStream();
            response.Contents(memory);
            Contents = Encoding.UTF8.GetString(memory.ToArray());
        }

        public string ContentType { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Contents { get; set; }
        public DateTime Expiration { get; set; }
    }

    public class CachedResponse : Response
    {
        public CachedResponse(SerializableResponse response)
        {
            ContentType = response.ContentType;
            StatusCode = response.StatusCode;
            Expiration = response.Expiration;
            foreach (var header in response.Headers ?? new Dictionary<string, string>()) Headers[header.Key] = header.Value;
            Headers["X-Nancy-LightningCache-Expiration"] = response.Expiration.ToUniversalTime().ToString("r");
            var bytes = Encoding.UTF8.GetBytes(response.Contents ?? string.Empty);
            Contents = stream => stream.Write(bytes, 0, bytes.Length);
        }

        public DateTime Expiration { get; }
    }
}

namespace Nancy.LightningCache.Extensions
{
    public static class LightningCacheExtensions
    {
        public static Response AsCacheable(this Response response, DateTime absoluteExpiration) => new CacheableResponse(response, absoluteExpiration);

        public static void EnableLightningCache(this INancyBootstrapper bootstrapper, IRouteResolver routeResolver, IPipelines pipelines, ICacheKeyGenerator cacheKeyGenerator, ICacheStore cacheStore)
        {
            pipelines.BeforeRequest.AddItemToEndOfPipeline(context =>
            {
                if (context.Request.Method != "GET") return null;
                var key = cacheKeyGenerator.Get(context.Request);
                var cached = string.IsNullOrEmpty(key) ? null : cacheStore.Get(key);
                if (cached == null || cached.Expiration < DateTime.Now) return null;
                var resolved = routeResolver.Resolve(context);
                if (resolved == null) return null;
                context.Parameters = resolved.Parameters;
                return resolved.Before.Invoke(context) ?? cached;
            });
            pipelines.AfterRequest.AddItemToEndOfPipeline(context =>
            {
                if (context.Response is CachedResponse) return;
                var key = cacheKeyGenerator.Get(context.Request);
                if (string.IsNullOrEmpty(key)) return;
                if (context.Response is CacheableResponse cacheable && cacheable.StatusCode == HttpStatusCode.OK && context.Request.Method == "GET")
                    cacheStore.Set(key, context, cacheable.Expiration);
                else
                    cacheStore.Remove(key);
            });
        }
    }
}
