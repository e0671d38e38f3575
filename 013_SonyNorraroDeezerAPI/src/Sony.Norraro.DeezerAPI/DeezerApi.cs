/*
 * Wraps the Deezer web API in typed async calls, sending every request through one static
 * HttpClient and reading JSON bodies with Newtonsoft. Most reads go through GetAsync and most
 * writes through ExecuteRequestAsync, and both await the injected rate limiter before sending, so
 * all callers of one instance share its pacing. Paged reads follow each response's next link until
 * it is null and gather every page into one list. Writes put all their parameters, including the
 * access token, in the query string and report failure by throwing on a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Flurl;
using Newtonsoft.Json;
using RateGateAsync;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.DeezerAPI.Model;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.DeezerAPI
{
    public class DeezerApi
    {
        #region Create a static client

        /// <summary>
        /// One client is shared by every DeezerApi instance; its handler decompresses gzip and
        /// deflate bodies and has cookies turned off, so no cookie is stored or sent between calls.
        /// </summary>
        private static readonly HttpClient _Client = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            UseCookies = false
        })
        {
            // Only relative paths such as /track/{id} resolve against this base; methods that
            // build a full Url do not depend on it.
            BaseAddress = new Uri("https://api.deezer.com")
        };

        /// <summary>
        /// Awaited before each request sent by GetAsync and ExecuteRequestAsync.
        /// </summary>
        private readonly IRateLimiter _rateLimiter;
        private readonly DeezerApplicationCredentials _applicationCredentials;

        #endregion

        public DeezerApi(DeezerApplicationCredentials applicationCredentials, IRateLimiter rateLimiter)
        {
            _applicationCredentials = applicationCredentials;
            _rateLimiter = rateLimiter;
        }
        /// <summary>
        /// GETs the given url and deserializes the response
        /// </summary>
        /// <param name="url">The url</param>
        /// <returns>a Task containing the deserialized response of the url</returns>
        /// <exception cref="DeezerException">When response gives a deezer error message</exception>
        async Task<T> GetAsync<T>(string url)
        {
            // Waiting here paces every typed read through the shared limiter before the request
            // leaves.
            await _rateLimiter.WaitToProceedAsync();
            var result = await _Client.GetAsync(url);

            // A non-success status throws HttpRequestException before the body is read, so the
            // check below only sees bodies of successful responses.
            result.EnsureSuccessStatusCode();
            var jsonString = await result.Content.ReadAsStringAsync();

            //throw an exception if top level error prop is populated
            var error = JsonConvert.DeserializeObject<ErrorResponse>(jsonString);
            // Unknown JSON members are ignored, so a normal body such as a track deserializes here
            // with error null and passes on; only a populated error.type throws.
            if (error != null)
            {
                if (error.error?.type != null)
                {
                    throw new DeezerException(error.error);
                }
            }

            // get the type if no errors
            var outputObject = JsonConvert.DeserializeObject<T>(jsonString);

            return outputObject;
        }

        /// <summary>
        /// Sends a prebuilt request once the rate limiter allows it and returns the raw response,
        /// leaving the status check to the caller.
        /// </summary>
        async Task<HttpResponseMessage> ExecuteRequestAsync(HttpRequestMessage request)
        {
            await _rateLimiter.WaitToProceedAsync();
            return await _Client.SendAsync(request);
        }

        public async Task<List<UserDeezerPlaylist>> GetAllUsersPlaylistsAsync(long userId)
        {
            var playlists = new List<UserDeezerPlaylist>();
            // The first page uses a relative path; later pages use the next value exactly as the
            // server returned it.
            var initialResponse = await GetAsync<UserPlaylistsResponse>($"/user/{userId}/playlists");
            playlists.AddRange(initialResponse.data);
            if (initialResponse.next != null)
            {
                var nextUrl = initialResponse.next;
                // Loops until a page has no next link, so three pages cost three requests and give
                // one list in page order.
                while (nextUrl != null)
                {
                    var nextResponse = await GetAsync<UserPlaylistsResponse>(nextUrl);
                    nextUrl = nextResponse.next;
                    playlists.AddRange(nextResponse.data);
                }
            }
            return playlists;
        }

        /// <summary>
        /// GET https://developers.deezer.com/api/playlist/{playlist-id}
        /// https://developers.deezer.com/api/playlist
        /// </summary>
        public async Task<PlaylistResponse> GetPlaylistAsync(long playlistId, string accessToken = null)
        {
            Url url = $"https://api.deezer.com/playlist/{playlistId}";
            // The token is added only when one is given.
            if (accessToken != null)
            {
                url.SetQueryParam("access_token", accessToken, false);
            }
            return await GetAsync<PlaylistResponse>(url);
        }

        public async Task<List<PlaylistTrackItem>> GetAllPlaylistTracksAsync(long playlistId)
        {
            var tracks = new List<PlaylistTrackItem>();
            var initial = await GetAsync<PlaylistTracksResponse>($"/playlist/{playlistId}/tracks");
            // Paging starts only when the first page has items; an empty or missing first page
            // returns an empty list without following next.
            if (initial?.data != null && initial.data.Any())
            {
                tracks.AddRange(initial.data);
                while (initial.next != null)
                {
                    // The same variable is reused for each page, so its next always points past
                    // the page just added.
                    initial = await GetAsync<PlaylistTracksResponse>(initial.next);
                    tracks.AddRange(initial.data);
                }
            }
            return tracks;
        }
        /// <summary>
        /// https://developers.deezer.com/api/user
        /// </summary>
        public async Task<UserFollowerResponse> GetUserFollowersAsync(long userId)
        {
            Url url = "https://api.deezer.com/user/";
            // AppendPathSegment changes this Url in place, so its return value can be dropped;
            // userId 42 gives user/42/followers.
            url.AppendPathSegment(userId.ToString());
            url.AppendPathSegment("followers");
            return await GetAsync<UserFollowerResponse>(url);
        }

        /// <summary>
        /// https://developers.deezer.com/api/user
        /// </summary>
        public async Task<UserResponse> GetUserAsync(long userId)
        {
            Url url = "https://api.deezer.com/user/";
            url.AppendPathSegment(userId.ToString());
            return await GetAsync<UserResponse>(url);
        }

        /// <summary>
        /// https://developers.deezer.com/api/playlist
        /// </summary>
        /// <exception cref="HttpRequestException">thrown if there's an error</exception>
        public async Task<CreateResponse> SetPlaylistInfoAsync(string accessToken, long playlistId, string title, string description, bool isPublic, bool collaborative)
        {
            Url url = "https://api.deezer.com/playlist/";
            url.AppendPathSegments(playlistId.ToString());
            url.SetQueryParam("access_token", accessToken, false);
            url.SetQueryParam("title", title, false);
            url.SetQueryParam("description", description, false);
            // Booleans are lowercased, so true is sent as "true" rather than "True".
            url.SetQueryParam("public", isPublic.ToString().ToLower(), false);
            url.SetQueryParam("collaborative", collaborative.ToString().ToLower(), false);

            var request = new HttpRequestMessage(HttpMethod.Post, url.ToString());
            // This request goes straight to the client without waiting on the rate limiter; a
            // non-success status throws HttpRequestException.
            var response = await _Client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return new CreateResponse();
        }

        /**
        * https://developers.deezer.com/api/playlist/tracks
        * post
        */
        public async Task AddTracksAsync(string accessToken, long deezerPlaylistId, IEnumerable<long> trackIds)
        {
            Url url = "https://api.deezer.com/playlist/";
            url.AppendPathSegment(deezerPlaylistId.ToString());
            url.AppendPathSegment("tracks");
            // Ids are joined with commas, so [3135556, 1109731] becomes songs=3135556,1109731; an
            // empty sequence sends an empty value.
            url.SetQueryParam("songs", string.Join(",", trackIds), false);
            url.SetQueryParam("access_token", accessToken, false);

            // An empty string body is attached to the POST, since every parameter travels in the
            // query string.
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(string.Empty) };

            (await ExecuteRequestAsync(request)).EnsureSuccessStatusCode();
        }

        public async Task DeletePlaylistTracksAsync(string accessToken, long playlistId, IEnumerable<long> trackIds)
        {
            Url url = "https://api.deezer.com/playlist/";
            url.AppendPathSegment(playlistId.ToString());
            url.AppendPathSegment("tracks");
            url.SetQueryParam("songs", string.Join(",", trackIds), false);
            url.SetQueryParam("access_token", accessToken, false);
            // The DELETE carries no body; the songs list in the query names the tracks to remove.
            var request = new HttpRequestMessage(HttpMethod.Delete, url);

            (await ExecuteRequestAsync(request)).EnsureSuccessStatusCode();
        }

        public async Task OrderPlaylistTracksAsync(string accessToken, long playlistId, IEnumerable<long> orderedTrackIds)
        {
            Url url = "https://api.deezer.com/playlist/";
            url.AppendPathSegment(playlistId.ToString());
            url.AppendPathSegment("tracks");
            // The order value lists track ids in the wanted order, joined with commas as songs is.
            url.SetQueryParam("order", string.Join(",", orderedTrackIds), false);
            url.SetQueryParam("access_token", accessToken, false);
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(string.Empty) };

            (await ExecuteRequestAsync(request)).EnsureSuccessStatusCode();
        }

        /**
        * https://developers.deezer.com/api/track
        * http://api.deezer.com/track/isrc:GBUM71505078
        */
        public async Task<TrackISRCResponse> GetTrackByISRCAsync(string accessToken, string isrc)
        {
            // This call uses the 2.0 path, and the ISRC is prefixed with isrc: inside a single
            // path segment.
            Url url = "https://api.deezer.com/2.0/track/";
            url.AppendPathSegment("isrc:" + isrc);
            url.SetQueryParam("access_token", accessToken, false);

            // GetStringAsync does not wait on the rate limiter and throws HttpRequestException on
            // a non-success status.
            var result = await _Client.GetStringAsync(url);

            // check for error
            var error = JsonConvert.DeserializeObject<ErrorResponse>(result);
            // Unlike GetAsync, any error object makes this return null instead of throwing, so
            // callers must check for null.
            if (error?.error != null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<TrackISRCResponse>(result);

        }

        /**
        * https://developers.deezer.com/api/track
        * http://api.deezer.com/track/1109731
        */
        public async Task<TrackResponse> GetTrackAsync(long trackId)
        {
            var result = await GetAsync<TrackResponse>($"/track/{trackId}");
            return result;
        }

        /// <summary>
        /// https://developers.deezer.com/api/search
        /// </summary>
        public async Task<SearchResponse<TrackSearchResponseItem>> SearchTracksAsync(
            string searchQuery, int index = 0, int limit = 0, string order = null)
        {
            Url url = "https://api.deezer.com/search/tracks";
            url.SetQueryParam("q", searchQuery, false);
            if (order != null)
            {
                url.SetQueryParam("order", order, false);
            }
            // Zero is the unset marker: index and limit are sent only when non-zero, and order
            // only when non-null.
            if (index != 0)
            {
                url.SetQueryParam("index", index);
            }
            if (limit != 0)
            {
                url.SetQueryParam("limit", limit);
            }
            var result = await GetAsync<SearchResponse<TrackSearchResponseItem>>(url);
            return result;
        }

        public async Task<SearchResponse<ArtistSearchResultItem>> SearchArtistsAsync(
            string searchQuery, int index = 0, int limit = 0, string order = null)
        {
            // Same parameter rules as SearchTracksAsync, against the artist search path.
            Url url = "https://api.deezer.com/search/artist";
            url.SetQueryParam("q", searchQuery, false);
            if (order != null)
            {
                url.SetQueryParam("order", order, false);
            }
            if (index != 0)
            {
                url.SetQueryParam("index", index);
            }
            if (limit != 0)
            {
                url.SetQueryParam("limit", limit);
            }
            var result = await GetAsync<SearchResponse<ArtistSearchResultItem>>(url);
            return result;
        }

        /// <summary>
        /// /artist/{artist-id}/top
        /// </summary>
        public async Task<TracksResponse> GetArtistTopTracksAsync(string artistId, int? limit = null)
        {
            Url url = "https://api.deezer.com/artist/";
            url.AppendPathSegment(artistId);
            url.AppendPathSegment("top");
            // Limit is sent only when a value is given.
            if (limit != null)
            {
                url.SetQueryParam("limit", limit);
            }
            var result = await GetAsync<TracksResponse>(url);
            return result;
        }

        /// <summary>
        /// Gets data for a list of track ids.
        /// </summary>
        public async Task<List<TrackResponse>> GetMultipleTracksAsync(IEnumerable<long> deezerTrackIds)
        {
            // A ConcurrentBag accepts adds from several threads at once but keeps no order, so the
            // returned list need not follow the order of deezerTrackIds.
            var trackResponses = new System.Collections.Concurrent.ConcurrentBag<TrackResponse>();
            await deezerTrackIds.ForEachAsync(5, async deezerTrackId =>
            {
                // Each fetch goes through GetTrackAsync and GetAsync, so it is paced by the rate
                // limiter like any other read.
                var data = await GetTrackAsync(deezerTrackId);

                trackResponses.Add(data);
            });
            return trackResponses.ToList();

        }
    }
}
