// Stands in for CacheCow.Client.CachingHandler of CacheCow 2.x: a private HTTP cache for GET requests over an ICacheStore.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CacheCow.Common;

namespace CacheCow.Client
{
    public class CachingHandler : DelegatingHandler
    {
        private static readonly string[] _notMergedOn304 = { "Connection", "Keep-Alive", "Transfer-Encoding", "Content-Length" };

        private readonly ICacheStore _cacheStore;

        public CachingHandler(ICacheStore cacheStore)
        {
            _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only plain GETs are cached; requests that are already conditional or partial belong to the caller.
            var requestCacheControl = request.Headers.CacheControl;
            if (request.Method != HttpMethod.Get || request.Headers.IfNoneMatch.Any() || request.Headers.IfModifiedSince != null || request.Headers.Range != null)
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            var noStore = requestCacheControl != null && requestCacheControl.NoStore;
            var key = new CacheKey(request.RequestUri.AbsoluteUri, new string[0]);
            HttpResponseMessage cached = null;
            if (!noStore && (requestCacheControl == null || !requestCacheControl.NoCache))
            {
                cached = await _cacheStore.GetValueAsync(key).ConfigureAwait(false);
            }

            if (cached != null)
            {
                if (IsFresh(cached))
                {
                    cached.RequestMessage = request;
                    return cached;
                }

                if (!AddValidators(request, cached))
                {
                    cached.Dispose();
                    cached = null;
                }
            }

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (cached != null && response.StatusCode == HttpStatusCode.NotModified)
            {
                MergeHeaders(cached, response);
                response.Dispose();
                await _cacheStore.AddOrUpdateAsync(key, cached).ConfigureAwait(false);
                cached.RequestMessage = request;
                return cached;
            }

            cached?.Dispose();
            if (!noStore && IsStorable(response))
            {
                await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                if (response.Headers.Date == null)
                {
                    response.Headers.Date = DateTimeOffset.UtcNow;
                }

                await _cacheStore.AddOrUpdateAsync(key, response).ConfigureAwait(false);
            }

            return response;
        }

        private static bool IsFresh(HttpResponseMessage cached)
        {
            var cacheControl = cached.Headers.CacheControl;
            if (cacheControl != null && cacheControl.NoCache)
            {
                return false;
            }

            var date = cached.Headers.Date ?? DateTimeOffset.UtcNow;
            var lifetime = cacheControl?.MaxAge;
            var expires = cached.Content?.Headers.Expires;
            if (lifetime == null && expires != null)
            {
                lifetime = expires.Value - date;
            }

            if (lifetime == null)
            {
                return false;
            }

            var age = (DateTimeOffset.UtcNow - date) + (cached.Headers.Age ?? TimeSpan.Zero);
            return age < lifetime.Value;
        }

        private static bool IsStorable(HttpResponseMessage response)
        {
            if (response.StatusCode != HttpStatusCode.OK || response.Content == null)
            {
                return false;
            }

            var cacheControl = response.Headers.CacheControl;
            if ((cacheControl != null && cacheControl.NoStore) || response.Headers.Vary.Contains("*"))
            {
                return false;
            }

            var hasFreshness = (cacheControl != null && cacheControl.MaxAge != null) || response.Content.Headers.Expires != null;
            var hasValidator = response.Headers.Contains("ETag") || response.Content.Headers.LastModified != null;
            return hasFreshness || hasValidator;
        }

        private static bool AddValidators(HttpRequestMessage request, HttpResponseMessage cached)
        {
            var added = false;
            if (cached.Headers.TryGetValues("ETag", out var etags))
            {
                added = request.Headers.TryAddWithoutValidation("If-None-Match", etags.First());
            }

            var lastModified = cached.Content?.Headers.LastModified;
            if (lastModified != null)
            {
                request.Headers.IfModifiedSince = lastModified;
                added = true;
            }

            return added;
        }

        private static void MergeHeaders(HttpResponseMessage cached, HttpResponseMessage notModified)
        {
            foreach (var header in notModified.Headers.Where(h => !_notMergedOn304.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
            {
                cached.Headers.Remove(header.Key);
                cached.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            var expires = notModified.Content?.Headers.Expires;
            if (expires != null && cached.Content != null)
            {
                cached.Content.Headers.Expires = expires;
            }

            if (notModified.Headers.Date == null)
            {
                cached.Headers.Date = DateTimeOffset.UtcNow;
            }
        }
    }
}
