/*
 * Purges cached content through the Fastly HTTP API, either one URL or everything tagged with a
 * surrogate key. PurgeUrlAsync and PurgeKeyAsync build a relative path, and SendPurgeAsync posts
 * it against the configured API base with the API key header. The named Purge*EndpointsAsync
 * helpers each soft-purge one fixed key.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Abstractions;

namespace Sony.Norraro.Core.FastlyCache
{
    public class FastlyCacheManager : ICDNCacheManager
    {
        /// <summary>
        /// A single static HttpClient is shared by every instance for all purge requests.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _apiKey;
        private readonly string _serviceId;
        private readonly Uri _apiUrl;

        /// <summary>
        /// apiUrl must be an absolute URI, or the Uri constructor throws here; key and service id
        /// default to empty strings.
        /// </summary>
        public FastlyCacheManager(string apiKey = "", string serviceId = "", string apiUrl = "https://api.fastly.com/")
        {
            _apiKey = apiKey;
            _serviceId = serviceId;
            _apiUrl = new Uri(apiUrl);
        }

        public Task PurgeUrlAsync(string url, bool softPurge)
        {
            var cachedUrl = new Uri(url);
            // The scheme is dropped and host plus path and query are appended: a URL with host h
            // and path /a?b=1 becomes purge/h/a?b=1.
            return SendPurgeAsync("purge/" + cachedUrl.Host + cachedUrl.PathAndQuery, softPurge);
        }

        public Task PurgeKeyAsync(string key, bool softPurge)
        {
            // Both the service id and the key are escaped, so characters such as / or spaces
            // cannot change the request path.
            return SendPurgeAsync($"service/{Uri.EscapeDataString(_serviceId ?? string.Empty)}/purge/{Uri.EscapeDataString(key)}", softPurge);
        }

        public Task PurgeTopListEndpointsAsync() => PurgeKeyAsync("toplists", true);

        public Task PurgePlaylistEndpointsAsync() => PurgeKeyAsync("playlists", true);

        public Task PurgePlaylistCategoryEndpointsAsync() => PurgeKeyAsync("playlistcategories", true);

        public Task PurgePromotedTracksEndpointsAsync() => PurgeKeyAsync("promotedtracks", true);

        public Task PurgeReleaseEndpointsAsync() => PurgeKeyAsync("releases", true);

        public Task PurgeSearchEndpointsAsync() => PurgeKeyAsync("search", true);

        public Task PurgeRegionsEndpointsAsync() => PurgeKeyAsync("regions", true);

        private async Task SendPurgeAsync(string path, bool softPurge)
        {
            // The relative path is resolved against _apiUrl; because the default base ends in a
            // slash, the path is appended rather than replacing its last segment.
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_apiUrl, path)))
            {
                request.Headers.Add("Fastly-Key", _apiKey ?? string.Empty);
                request.Headers.Add("Accept", "application/json");
                if (softPurge)
                {
                    // Without this header the request is a hard purge.
                    request.Headers.Add("Fastly-Soft-Purge", "1");
                }

                using (var response = await _httpClient.SendAsync(request))
                {
                    // A non-success status code throws HttpRequestException, so failed purges
                    // reach the caller.
                    response.EnsureSuccessStatusCode();
                }
            }
        }
    }
}
