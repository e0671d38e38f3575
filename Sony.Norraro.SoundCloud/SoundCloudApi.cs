/*
 * Calls the SoundCloud HTTP API with a service account's OAuth token to resolve and read
 * playlists, search tracks and update playlists. Every public call goes through SendAsync. On a
 * 401 it retries once if the token stored for the account differs from the one just used; it maps
 * 404 to a default result and throws on other failures. SendWithTokenAsync builds each request and
 * follows redirects itself, because the shared client does not follow them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.SoundCloud.Model;

namespace Sony.Norraro.SoundCloud
{
    public class SoundCloudApi
    {
        /// <summary>
        /// Shared by all instances; with automatic redirects off, a 3xx is reissued through
        /// SendWithTokenAsync, which attaches the token again.
        /// </summary>
        private static readonly HttpClient _Client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = false
        });

        /// <summary>
        /// Leaves null properties out of request bodies, so a PUT that sets only tracks sends no
        /// title or description.
        /// </summary>
        private static readonly JsonSerializerSettings _RequestSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly Uri _baseAddress;
        /// <summary>
        /// Replaced by SendAsync when the stored account carries a newer token.
        /// </summary>
        private Contracts.Entities.ServiceAccount _serviceAccount;

        public SoundCloudApi(Contracts.Entities.ServiceAccount serviceAccount, IServiceAccountManager serviceAccountManager, string baseAddress = "https://api.soundcloud.com/")
        {
            _serviceAccount = serviceAccount;
            _serviceAccountManager = serviceAccountManager;
            _baseAddress = new Uri(baseAddress);
        }

        public async Task<PlaylistResponse> GetPlaylistAsync(string playlistUrl)
        {
            return await SendAsync<PlaylistResponse>(HttpMethod.Get, "resolve?url=" + Uri.EscapeDataString(playlistUrl), null);
        }

        public async Task<PlaylistResponse> GetPlaylistAsync(int playlistId)
        {
            return await SendAsync<PlaylistResponse>(HttpMethod.Get, "playlists/" + playlistId, null);
        }

        /// <summary>
        /// Searches by ISRC when one is given, and falls back to a title search when that search
        /// returns null or nothing; a null title result becomes an empty list.
        /// </summary>
        public async Task<List<TrackResponse>> GetTrackAsync(string title, string isrc)
        {
            var tracks = string.IsNullOrWhiteSpace(isrc) ? null : await SearchTracksAsync(isrc);
            return tracks != null && tracks.Any() ? tracks : await SearchTracksAsync(title) ?? new List<TrackResponse>();
        }

        public async Task AddTracksToPlayListAsync(int playlistId, List<Track> tracks)
        {
            var request = new UpdatePlaylistInfoRequest { playlist = new PlaylistInfo { tracks = tracks } };
            await SendAsync<PlaylistResponse>(HttpMethod.Put, "playlists/" + playlistId, request);
        }

        public async Task UpdateTitleAndDescription(string playlistId, UpdatePlaylistInfoRequest updatePlaylistInfoRequest)
        {
            await SendAsync<PlaylistResponse>(HttpMethod.Put, "playlists/" + Uri.EscapeDataString(playlistId), updatePlaylistInfoRequest);
        }

        private async Task<List<TrackResponse>> SearchTracksAsync(string query)
        {
            return await SendAsync<List<TrackResponse>>(HttpMethod.Get, "tracks?q=" + Uri.EscapeDataString(query ?? string.Empty), null);
        }

        /// <summary>
        /// A 401 reloads the account once through the manager; the request is resent only if the
        /// stored token differs, otherwise EnsureSuccessStatusCode throws. A 404 returns
        /// default(T), which is null for the types used here.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string relativeUrl, object body)
        {
            var url = new Uri(_baseAddress, relativeUrl);
            var response = await SendWithTokenAsync(method, url, body);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var storedAccount = _serviceAccountManager.GetServiceAccount(_serviceAccount.Id);
                if (storedAccount != null && storedAccount.AccessToken != _serviceAccount.AccessToken)
                {
                    _serviceAccount = storedAccount;
                    response = await SendWithTokenAsync(method, url, body);
                }
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return default(T);
            }

            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Builds a fresh HttpRequestMessage for each attempt, because a sent message cannot be
        /// sent again. A 3xx with a Location header is followed as a GET with no body, to that
        /// location resolved against the current URL.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithTokenAsync(HttpMethod method, Uri url, object body)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _serviceAccount.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, _RequestSerializerSettings), Encoding.UTF8, "application/json");
            }

            var response = await _Client.SendAsync(request);
            if ((int)response.StatusCode / 100 == 3 && response.Headers.Location != null)
            {
                return await SendWithTokenAsync(HttpMethod.Get, new Uri(url, response.Headers.Location), null);
            }

            return response;
        }
    }
}
