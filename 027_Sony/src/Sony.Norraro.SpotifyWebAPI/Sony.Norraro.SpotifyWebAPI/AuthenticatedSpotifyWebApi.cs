/*
 * Makes playlist-editing calls against the Spotify Web API over an HttpClient that the constructor
 * builds for a service account. Requests pass through a cache handler, a rate limiter and an
 * authorization-code handler before reaching a decompressing HTTP handler. Track additions and
 * removals are split into batches of at most 100 and sent one after another. Each request goes
 * through a shared helper that serializes the body as JSON and throws on a non-success status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CacheCow.Client;
using CacheCow.Common;
using Flurl;
using MoreLinq;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;

namespace Sony.Norraro.SpotifyWebAPI
{
    public class AuthenticatedSpotifyWebApi : SpotifyWebApi
    {
        private const int MaxTrackChangeBatchSize = 100;

        /// <summary>
        /// Null members are left out of request bodies, so unset optional fields are not sent.
        /// </summary>
        private static readonly JsonSerializerSettings _requestSerializerSettings = new JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore };

        public AuthenticatedSpotifyWebApi(ServiceAccount serviceAccount, string clientId, string clientSecret, ICacheStore cacheStore,
            IServiceAccountManager serviceAccountManager) : base(BuildAuthorizationCodeHttpClient(serviceAccount, clientId, clientSecret, cacheStore, serviceAccountManager))
        {
        }

        private static HttpClient BuildAuthorizationCodeHttpClient(ServiceAccount serviceAccount, string clientId, string clientSecret, ICacheStore cacheStore,
            IServiceAccountManager serviceAccountManager)
        {
            // Cookies are turned off, and gzip or deflate responses are decompressed
            // transparently.
            var handler = new HttpClientHandler { UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };

            var messageHandler = new RateLimitedHttpMessageHandler(new SpotifyAuthorizationCodeHttpMessageHandler(serviceAccount, serviceAccountManager, clientId, clientSecret, handler), new SpotifyRateLimiter());

            // CachingHandler sits outermost, so each request meets caching first, then rate
            // limiting, then authorization.
            return new HttpClient(new CachingHandler(cacheStore) { InnerHandler = messageHandler })
            {
                BaseAddress = new Uri(BaseUrl)
            };
        }

        /// <summary>
        /// Sends a PUT to v1/playlists/{playlistId} with the new name and public flag.
        /// </summary>
        public async Task SetPlaylistDetails(string userId, string playlistId, string name, bool isPublic)
        {
            await SendAsync<object>(HttpMethod.Put, new Url("v1/playlists").AppendPathSegment(playlistId), new PlaylistDetailsRequest { name = name, @public = isPublic });
        }

        /// <summary>
        /// Posts the URIs in batches of up to 100, one after another. For example, 250 URIs make
        /// three requests of 100, 100 and 50 and return three responses in order, while no URIs
        /// make no request.
        /// </summary>
        public async Task<List<TrackChangeResponse>> AddAllTrackAsync(string userId, string playlistId, IEnumerable<string> trackUris)
        {
            var responses = new List<TrackChangeResponse>();

            foreach (IEnumerable<string> batch in trackUris.Batch(MaxTrackChangeBatchSize))
            {
                responses.Add(await SendAsync<TrackChangeResponse>(HttpMethod.Post, PlaylistTracksUrl(playlistId), new AddTracksRequest { uris = batch.ToList() }));
            }

            return responses;
        }

        /// <summary>
        /// Each batch sends the snapshot id returned by the previous batch, and the last one is
        /// returned. With no URIs, the given snapshot id comes back unchanged.
        /// </summary>
        public async Task<string> DeleteMultiplePlaylistTracksAsync(string userId, string playlistId, IEnumerable<string> trackUris, string snapshotId)
        {
            foreach (IEnumerable<string> batch in trackUris.Batch(MaxTrackChangeBatchSize))
            {
                var request = new DeleteTrackRequest { tracks = batch.Select(uri => new TrackId { uri = uri }).ToList(), snapshot_id = snapshotId };
                snapshotId = (await SendAsync<TrackChangeResponse>(HttpMethod.Delete, PlaylistTracksUrl(playlistId), request)).snapshot_id;
            }

            return snapshotId;
        }

        /// <summary>
        /// Every batch sends the snapshot id that was passed in, and only the snapshot id from the
        /// final batch is returned. Empty positions return the input.
        /// </summary>
        public async Task<string> DeleteAllPlaylistTracksInPositionAsync(string userId, string playlistId, IEnumerable<int> positions, string snapshotId)
        {
            string newSnapshotId = snapshotId;

            foreach (IEnumerable<int> batch in positions.Batch(MaxTrackChangeBatchSize))
            {
                var request = new RemoveTrackOccurrencesRequest { positions = batch.ToList(), snapshot_id = snapshotId };
                newSnapshotId = (await SendAsync<TrackChangeResponse>(HttpMethod.Delete, PlaylistTracksUrl(playlistId), request)).snapshot_id;
            }

            return newSnapshotId;
        }

        /// <summary>
        /// Sends one PUT that moves rangeLength tracks, starting at rangeStart, to before
        /// insertBefore, together with the given snapshot id.
        /// </summary>
        public async Task<TrackChangeResponse> OrderPlaylistTracksAsync(string userId, string playlistId, int rangeStart, int rangeLength, int insertBefore, string snapshotId)
        {
            var request = new ReorderRequest { range_start = rangeStart, range_length = rangeLength, insert_before = insertBefore, snapshot_id = snapshotId };
            return await SendAsync<TrackChangeResponse>(HttpMethod.Put, PlaylistTracksUrl(playlistId), request);
        }

        /// <summary>
        /// Builds v1/playlists/{playlistId}/tracks.
        /// </summary>
        private static Url PlaylistTracksUrl(string playlistId)
        {
            return new Url("v1").AppendPathSegments("playlists", playlistId, "tracks");
        }

        /// <summary>
        /// Every verb, DELETE included, carries a JSON body. A success status deserializes the
        /// response into T, and any other status throws the exception built from the response.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, Url url, object body)
        {
            var request = new HttpRequestMessage(method, url.ToString())
            {
                Content = new StringContent(JsonConvert.SerializeObject(body, _requestSerializerSettings), Encoding.UTF8, "application/json")
            };

            HttpResponseMessage httpResponse = await GetDefaultClient().SendAsync(request);

            if (httpResponse.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(await httpResponse.Content.ReadAsStringAsync());
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }
    }
}
