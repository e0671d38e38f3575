/*
 * Performs write operations on YouTube playlists and playlist items, sending JSON through an
 * HttpClient built by BuildClient. That client's handlers, outermost first, are
 * YouTubeOAuthHttpMessageHandler, RateLimitedHttpMessageHandler and a gzip-decompressing
 * HttpClientHandler. Each public method builds a relative URL and passes it to SendAsync.
 * SendAsync resolves the URL against the base address, attaches the body if there is one, and
 * throws on a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility;

namespace Sony.Norraro.YouTube.Api
{
    public class AuthenticatedYoutubeApi : YouTubeApi
    {
        /// <summary>
        /// Null properties are left out of the JSON body, so unset fields such as an empty position
        /// are not sent as null.
        /// </summary>
        private static readonly JsonMediaTypeFormatter _Formatter = new JsonMediaTypeFormatter
        {
            SerializerSettings = { NullValueHandling = NullValueHandling.Ignore }
        };

        private readonly Uri _baseAddress;

        public AuthenticatedYoutubeApi(ServiceAccount serviceAccount,
            IServiceAccountManager serviceAccountManager,
            GoogleOAuth2Api googleOAuth2Api,
            IRateLimiter rateLimiter,
            string baseAddress = "https://www.googleapis.com/")
            : base(BuildClient(serviceAccount, serviceAccountManager, googleOAuth2Api, rateLimiter))
        {
            _baseAddress = new Uri(baseAddress);
        }

        private static HttpClient BuildClient(ServiceAccount serviceAccount, IServiceAccountManager serviceAccountManager, GoogleOAuth2Api googleOAuth2Api, IRateLimiter rateLimiter)
        {
            var rateLimitedHandler = new RateLimitedHttpMessageHandler(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip }, rateLimiter);
            return new HttpClient(new YouTubeOAuthHttpMessageHandler(serviceAccount, serviceAccountManager, googleOAuth2Api, rateLimitedHandler));
        }

        public async Task<PlaylistItem> AddVideoToPlaylistAsync(string playlistId, Id resourceId, int position)
        {
            // Sets the resource kind to a video when the caller left it null; this changes the
            // caller's own Id object.
            resourceId.kind = resourceId.kind ?? "youtube#video";
            var playlistItem = new PlaylistItem
            {
                snippet = new PlaylistItemSnippet { playlistId = playlistId, resourceId = resourceId, position = position }
            };
            return await SendAsync<PlaylistItem>(HttpMethod.Post, "youtube/v3/playlistItems?part=snippet", playlistItem);
        }

        public async Task DeletePlaylistItemsAsync(IEnumerable<PlaylistItem> playlistItems)
        {
            foreach (var playlistItem in playlistItems)
            {
                // Sends one delete request per item, in order, with the id escaped for the query
                // string. A failing status throws at that item, and the deletions before it stay
                // done.
                await SendAsync<object>(HttpMethod.Delete, "youtube/v3/playlistItems?id=" + Uri.EscapeDataString(playlistItem.id), null);
            }
        }

        public async Task<PlaylistItem> UpdatePlaylistItemAsync(PlaylistItem playlistItem)
        {
            return await SendAsync<PlaylistItem>(HttpMethod.Put, "youtube/v3/playlistItems?part=snippet", playlistItem);
        }

        public async Task<Playlist> UpdatePlaylistAsync(Playlist playlist)
        {
            return await SendAsync<Playlist>(HttpMethod.Put, "youtube/v3/playlists?part=snippet", playlist);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string relativeUrl, object body)
        {
            var request = new HttpRequestMessage(method, new Uri(_baseAddress, relativeUrl));
            if (body != null)
            {
                request.Content = new ObjectContent(body.GetType(), body, _Formatter);
            }

            var response = await GetDefaultClient().SendAsync(request);
            response.EnsureSuccessStatusCode();
            // When there is no body, as with delete, the response content is not read and
            // default(T) is returned.
            return body == null ? default(T) : await response.Content.ReadAsAsync<T>();
        }
    }
}
