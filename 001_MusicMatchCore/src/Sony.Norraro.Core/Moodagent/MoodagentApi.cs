/*
 * Calls a recommendation HTTP service: one method asks for playlists that match a track, and the
 * other for tracks that match a playlist, both with limit and offset paging. GetAsync sends the
 * request, throws on failure and deserializes the response body into the given type.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.Moodagent
{
    public class MoodagentApi
    {
        private readonly HttpClient _client;

        /// <summary>
        /// With a blank baseAddress, BaseAddress stays unset, so the relative request URIs below
        /// cannot be resolved and every request throws.
        /// </summary>
        public MoodagentApi(string baseAddress = "")
        {
            _client = new HttpClient();
            if (!string.IsNullOrWhiteSpace(baseAddress))
            {
                _client.BaseAddress = new Uri(baseAddress);
            }
        }

        public async Task<PlaylistRecommendationResponse> GetPlaylistsRecommendationsFromTrackAsync(SpotifyLink trackLink, int limit, int offset)
        {
            // The track URI is escaped because it is placed in a query string.
            return await GetAsync<PlaylistRecommendationResponse>($"recommendations/playlists?trackUri={Uri.EscapeDataString(trackLink.Uri)}&limit={limit}&offset={offset}");
        }

        public async Task<TrackRecommendationResponse> GetTrackRecommendationsFromPlaylistAsync(SpotifyLink playlistLink, int limit, int offset)
        {
            return await GetAsync<TrackRecommendationResponse>($"recommendations/tracks?playlistUri={Uri.EscapeDataString(playlistLink.Uri)}&limit={limit}&offset={offset}");
        }

        private async Task<T> GetAsync<T>(string requestUri)
        {
            using (var response = await _client.GetAsync(requestUri))
            {
                // A non-success status throws before the body is read.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsAsync<T>();
            }
        }
    }
}
