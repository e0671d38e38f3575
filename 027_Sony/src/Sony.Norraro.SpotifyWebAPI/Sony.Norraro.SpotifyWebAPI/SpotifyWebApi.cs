/*
 * Wraps read-only Spotify Web API endpoints in typed async methods. Each method builds a query URL
 * with Flurl, sends it through one shared HttpClient and turns the JSON body into model types with
 * Newtonsoft.Json. The public constructor builds that client as a chain of response caching, rate
 * limiting and client-credentials authorization, and every request goes through GetDefaultClient.
 * A failed request ends in a SpotifyWebAPIException, in the exception thrown by
 * EnsureSuccessStatusCode, or in a null or empty result on 404, depending on the method. The
 * GetAll methods batch or page through the single-request methods and merge the results into one
 * collection, some working sequentially and some with parallel tasks or a dataflow pipeline.
 */
using System;
using Sony.Norraro.SpotifyWebAPI.Model;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Flurl;
using MoreLinq;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks.Dataflow;
using AngleSharp.Common;
using CacheCow.Client;
using CacheCow.Common;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Artist = Sony.Norraro.SpotifyWebAPI.Model.Artist;
using Track = Sony.Norraro.SpotifyWebAPI.Model.Track;
 
namespace Sony.Norraro.SpotifyWebAPI
{
    /// <summary>
    /// Holds one configured HttpClient for the lifetime of the instance; all request methods share
    /// it, so its cache, rate limiter and authorization state are shared too.
    /// </summary>
    public class SpotifyWebApi
    {
        /// <summary>
        /// Read here only by GetAuthenticatedSession; instances built through the protected
        /// constructor leave this field and the next two null.
        /// </summary>
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly ICacheStore _cacheStore;
        private readonly HttpClient _client;

        /// <summary>
        /// Relative request URLs such as "/v1/tracks/" resolve against this base address, while the
        /// methods that pass a full https URL use that URL as given.
        /// </summary>
        protected const string BaseUrl = "https://api.spotify.com/";
        /// <summary>
        /// Used as the batch size for artist lookups and as the page limit for the sequential paged
        /// listings of playlists, albums, search results and browse categories.
        /// </summary>
        public const int MaxArtistBatchSize = 50;

        /// <summary>
        /// The chained constructor builds the client first; the credentials and cache store are
        /// then kept so GetAuthenticatedSession can create a session with the same settings.
        /// </summary>
        public SpotifyWebApi(string clientId, string clientSecret, ICacheStore cacheStore) : this(BuildClientCredentialsHttpClient(clientId, clientSecret, cacheStore))
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _cacheStore = cacheStore;
        }

        /// <summary>
        /// Accepts a ready HttpClient so a derived class can supply its own pipeline; the
        /// credential and cache fields stay null on this path.
        /// </summary>
        protected SpotifyWebApi(HttpClient httpClient)
        {
            _client = httpClient;
        }

        private static HttpClient BuildClientCredentialsHttpClient(string clientId, string clientSecret, ICacheStore cacheStore)
        {
            // Cookies are turned off, and gzip and deflate bodies are decompressed by the handler,
            // so the methods below read plain JSON text.
            var handler = new HttpClientHandler { UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };

            // The rate limiter wraps the authorization handler, which wraps the network handler,
            // so a request that reaches the network is throttled first and then given credentials.
            var messateHandler = new RateLimitedHttpMessageHandler(new SpotifyAuthClientCredentialsHttpMessageHandler(clientId, clientSecret, handler), new SpotifyRateLimiter());

            // CachingHandler is outermost, so a response it can answer from the cache store never
            // passes through the rate limiter or the authorization step.
            var client = new HttpClient(new CachingHandler(cacheStore) { InnerHandler = messateHandler })
            {
                BaseAddress = new Uri(BaseUrl)
            };
            return client;
        }

        /// <summary>
        /// Single access point to the shared client; every request method in this class calls it.
        /// </summary>
        protected HttpClient GetDefaultClient()
        {
            return _client;
        }

        #region Playlist

        public async Task<IEnumerable<Track>> GetAllTracksAsync(List<string> spotifyTrackIds, string market = null)
        {
            // A ConcurrentBag is used because the batch tasks add to it from several threads; it
            // does not keep input order, so the returned tracks can be ordered differently from
            // spotifyTrackIds.
            ConcurrentBag<Track> tracks = new ConcurrentBag<Track>();

            // Example: 120 ids give ceiling(120 / 50) = 3 batches, numbered 1 to 3; an empty list
            // gives 0 batches and an empty array.
            int batches = (int)Math.Ceiling((double)spotifyTrackIds.Count / 50);
            List<Task> tasks = new List<Task>(batches);

            for (int batch = 1; batch <= batches; batch++)
            {
                // A for-loop variable is a single variable shared by all iterations, so each
                // lambda captures its own copy; otherwise tasks that start late could all see the
                // final value.
                int batchPack = batch;

                tasks.Add(Task.Run(async () =>
                {
                    // Each task passes the whole id list and its batch number, and
                    // GetTracksFromSpotifyAsync cuts out the slice for that batch.
                    foreach (Track track in (await GetTracksFromSpotifyAsync(spotifyTrackIds, market, 50, batchPack)).tracks)
                    {
                        tracks.Add(track);
                    }
                }));
            }

            await tasks.EnsureAllSuccessAsync();
            return tracks.ToArray();
        }

        private async Task<TracksResponse> GetTracksFromSpotifyAsync(IEnumerable<string> spotifyTrackIds, string market, int maxTrackBatchSize, int batch)
        {
            // Batch numbers start at 1: batch 3 with size 50 skips 100 ids and takes up to 50, so
            // with 120 ids it sends the last 20.
            string[] trackIdPack =
                spotifyTrackIds.Skip((batch - 1) * maxTrackBatchSize)
                .Take(maxTrackBatchSize).ToArray();

            // The comma-joined ids are written into the URL text, and market is added afterwards
            // only when it is given.
            Url url = new Url($"/v1/tracks/?ids={string.Join(",", trackIdPack)}");

            if (market != null)
            {
                url.SetQueryParam("market", market);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);

            if (httpResponse.IsSuccessStatusCode)
            {
                TracksResponse tracksResponse = JsonConvert.DeserializeObject<TracksResponse>(await httpResponse.Content.ReadAsStringAsync());
                return tracksResponse;
            }

            // Any non-success status, 404 included, becomes a SpotifyWebAPIException built from
            // the response.
            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }

        public async Task<List<Artist>> GetAllArtistsAsync(List<string> spotifyArtistIds)
        {
            List<Artist> artists = new List<Artist>();

            // Duplicates are removed before batching, so each distinct id is requested once;
            // example: 110 distinct ids give batches of 50, 50 and 10, fetched one after another.
            IEnumerable<IEnumerable<string>> batches = spotifyArtistIds.Distinct().Batch(MaxArtistBatchSize);

            foreach (IEnumerable<string> batch in batches)
            {
                Url uri = new Url("/v1/artists/");
                uri = uri.SetQueryParam("ids", string.Join(",", batch));
                HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(uri);

                if (httpResponse.IsSuccessStatusCode)
                {
                    ArtistResponse artistResponse =
                     JsonConvert.DeserializeObject<ArtistResponse>(
                         await httpResponse.Content.ReadAsStringAsync());
                    // A batch is appended only when the response has an artists list whose first
                    // entry is non-null; null entries after the first are kept as they are.
                    if (artistResponse?.artists != null && artistResponse.artists.Any() && artistResponse.artists.First() != null)
                    {
                        artists.AddRange(artistResponse.artists);
                    }
                }
                else
                {
                    // A failing batch ends the whole call, and the artists gathered from earlier
                    // batches are lost with it.
                    throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
                }
            }

            return artists;
        }

        public async Task<PlaylistResponse> GetPlaylistByIdAsync(string playlistId, string fields = null, string market = null)
        {
            // Without a leading slash the path still resolves under the base address, giving
            // v1/playlists/{playlistId}.
            Url url = new Url("v1/playlists").AppendPathSegment(playlistId);

            if (fields != null)
            {
                url.SetQueryParam("fields", fields);
            }

            if (market != null)
            {
                url = url.SetQueryParam("market", market);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);

            // A missing playlist yields null instead of an exception; other failures throw
            // HttpRequestException from EnsureSuccessStatusCode, not SpotifyWebAPIException.
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            httpResponse.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<PlaylistResponse>(await httpResponse.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Fetches one page of a playlist's tracks; limit and offset are sent only when given, so
        /// the caller controls paging.
        /// </summary>
        public async Task<PlaylistTracksResponse> GetPlaylistTracksByIdAsync(string playlistId, string fields = null, int? limit = null, int? offset = null, string market = null)
        {
            Url url = new Url("v1").AppendPathSegments("playlists", playlistId, "tracks");

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            if (market != null)
            {
                url = url.SetQueryParam("market", market);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);

            if (httpResponse.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<PlaylistTracksResponse>(
                    await httpResponse.Content.ReadAsStringAsync());
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }


        public async Task<IEnumerable<PlaylistTrackItem>> GetAllPlaylistTracksByIdAsync(string playlistId,
            string fields = null, string market = null)
        {
            List<PlaylistTrackItem> tracks = new List<PlaylistTrackItem>();

            // The first page is fetched with no limit or offset, and its total decides whether
            // more pages are needed.
            PlaylistTracksResponse tracksResponse =
                await GetPlaylistTracksByIdAsync(playlistId, fields, null, null, market);
            tracks.AddRange(tracksResponse.items);

            // Paging steps by 100 items. Example: total 250 gives 3 batches; the first page is
            // already held, so batches 1 and 2 are posted and request offsets 100 and 200.
            if (tracksResponse.total > 100)
            {
                int total = tracksResponse.total;
                int batches = (int)Math.Ceiling((double)total / 100);

                // MaxDegreeOfParallelism -1 means unbounded, so all page requests may run at once
                // and throttling is left to the rate-limited handler.
                TransformBlock<int, List<PlaylistTrackItem>> transformBlock = new TransformBlock<int, List<PlaylistTrackItem>>(async batch =>
                {
                    return (await GetPlaylistTracksByIdAsync(playlistId, fields, null, 100 * batch, market)).items;
                }, new ExecutionDataflowBlockOptions
                {
                    MaxDegreeOfParallelism = -1
                });

                // An ActionBlock runs one item at a time by default, so the plain List is never
                // added to from two threads at once; a TransformBlock passes results on in posting
                // order by default, so pages are appended in offset order.
                ActionBlock<List<PlaylistTrackItem>> actionBlock = new ActionBlock<List<PlaylistTrackItem>>(list =>
                {
                    tracks.AddRange(list);
                });

                // PropagateCompletion lets actionBlock finish once transformBlock has completed
                // and drained; a fault in a page request carries through as well, so the wait
                // below throws.
                transformBlock.LinkTo(actionBlock, new DataflowLinkOptions { PropagateCompletion = true });

                for (int batch = 1; batch < batches; batch++)
                {
                    transformBlock.Post(batch);
                }

                transformBlock.Complete();
                // Blocks the calling thread until every page has been appended; a failed page
                // surfaces here as an AggregateException.
                actionBlock.Completion.Wait();

            }

            return tracks.ToArray();
        }

        public async Task<List<PlaylistItem>> GetAllPublicPlaylistsAsync(string username, string fields = null)
        {
            var playlistItems = new List<PlaylistItem>();

            // Pages are taken in steps of MaxArtistBatchSize; example: total 120 gives 3 batches,
            // so after offset 0 the loop fetches offsets 50 and 100 one after another.
            var response = await GetPublicPlaylistsAsync(username, fields, MaxArtistBatchSize);
            playlistItems.AddRange(response.items);

            if (response.total > MaxArtistBatchSize)
            {
                var total = response.total;
                var totalBatches = (int)Math.Ceiling(total / (double)50);

                for (var batch = 1; batch < totalBatches; batch++)
                {
                    var nextResponse = await GetPublicPlaylistsAsync(username, fields, MaxArtistBatchSize, MaxArtistBatchSize * batch);
                    playlistItems.AddRange(nextResponse.items);
                }
            }

            return playlistItems;
        }
        #endregion

        #region Albums

        public async Task<IEnumerable<FullAlbumItem>> GetAllAlbumInfoAsync(IEnumerable<string> ids, string market = null, string fields = null)
        {
            // The returned albums come in task completion order, not in the order of ids.
            ConcurrentBag<FullAlbumItem> albumItems = new ConcurrentBag<FullAlbumItem>();
            List<Task> tasks = new List<Task>();

            // Ids are sent 20 per request without removing duplicates; 45 ids give batches of 20,
            // 20 and 5, each requested by its own task.
            var batches = ids.Batch(20);
            foreach (IEnumerable<string> batch in batches)
            {
                // ToArray materializes the batch before the lambda captures it, so the task works
                // from a fixed array rather than a lazily evaluated sequence.
                var albumIdBatchPack = batch.ToArray();

                tasks.Add(Task.Run(async () =>
                {
                    AlbumResponse currentBatch = await GetAlbumInfoAsync(albumIdBatchPack, market, fields);

                    if (currentBatch?.albums != null)
                    {
                        // Null entries in albums are dropped, so ids with no matching album do not
                        // appear in the result.
                        var items = currentBatch.albums.Where(x => x != null).ToList();

                        foreach (FullAlbumItem albumItem in items)
                        {
                            albumItems.Add(albumItem);
                        }
                    }
                }));
            }

            await tasks.EnsureAllSuccessAsync();

            return albumItems.ToArray();
        }

        private async Task<AlbumResponse> GetAlbumInfoAsync(IEnumerable<string> ids,
            string market = null, string fields = null)
        {
            Url url = new Url($"/v1/albums/");
            url.SetQueryParam("ids", string.Join(",", ids));

            if (market != null)
            {
                url = url.SetQueryParam("market", market);
            }

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);
            if (httpResponse.IsSuccessStatusCode)
            {
                string result = await httpResponse.Content.ReadAsStringAsync();

                AlbumResponse albumResponse = JsonConvert.DeserializeObject<AlbumResponse>(result);
                return albumResponse;
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }

        public async Task<List<AlbumItem>> GetAllArtistAlbumsAsync(string artistId, string fields = null, string market = null,
            AlbumType? albumType = null)
        {

            var playlistItems = new List<AlbumItem>();

            // Follows the same paging as GetAllPublicPlaylistsAsync: one page of
            // MaxArtistBatchSize, then sequential pages at offsets 50, 100 and so on while below
            // total.
            var response = await GetArtistAlbumsAsync(artistId, fields, market, albumType, MaxArtistBatchSize);
            playlistItems.AddRange(response.items);

            if (response.total > MaxArtistBatchSize)
            {
                var total = response.total;
                var totalBatches = (int)Math.Ceiling(total / (double)50);

                for (var batch = 1; batch < totalBatches; batch++)
                {
                    var nextResponse = await GetArtistAlbumsAsync(artistId, fields, market, albumType, MaxArtistBatchSize, MaxArtistBatchSize * batch);
                    playlistItems.AddRange(nextResponse.items);
                }
            }

            return playlistItems;
        }

        private async Task<ArtistAlbumResponse> GetArtistAlbumsAsync(string artistId, string fields = null, string market = null,
            AlbumType? albumType = null, int? limit = null, int? offset = null)
        {
            // Produces the path /v1/artists/{artistId}/albums.
            Url url = new Url($"/v1/artists/").AppendPathSegments(artistId, "albums");
            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            if (market != null)
            {
                url = url.SetQueryParam("market", market);
            }

            if (albumType != null)
            {
                // albumType is split by GetIndividualFlags, and the names of those flags are sent
                // joined by commas as album_type.
                url = url.SetQueryParam("album_type", string.Join(",", albumType.Value.GetIndividualFlags().Select(e => e.ToString())));
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);
            if (httpResponse.IsSuccessStatusCode)
            {
                string result = await httpResponse.Content.ReadAsStringAsync();

                ArtistAlbumResponse albumResponse = JsonConvert.DeserializeObject<ArtistAlbumResponse>(result);
                return albumResponse;
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }

        #endregion

        #region Playlists

        /// <summary>
        /// Fetches one page of a user's playlists; limit and offset are passed through only when
        /// set, and any failure status throws SpotifyWebAPIException.
        /// </summary>
        public async Task<PublicPlaylistsResponse> GetPublicPlaylistsAsync(string username, string fields = null, int? limit = null, int? offset = null)
        {
            Url url = new Url($"/v1/users/").AppendPathSegments(username, "playlists");

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);
            if (httpResponse.IsSuccessStatusCode)
            {
                string result = await httpResponse.Content.ReadAsStringAsync();

                PublicPlaylistsResponse playlistsResponse = JsonConvert.DeserializeObject<PublicPlaylistsResponse>(result);
                return playlistsResponse;
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }
        #endregion


        #region Search

        public async Task<List<Track>> GetTopTracksAsync(string artistName, int count, string fields = null)
        {
            var playlistItems = new List<Track>();

            // The first page holds up to MaxArtistBatchSize results, and its total caps how many
            // more pages are fetched.
            var response = await SearchTracksByArtistAsync(artistName, fields, limit: MaxArtistBatchSize);
            playlistItems.AddRange(response.tracks.items);

            // Example: count 120 with total 500 gives 120, so 3 batches and the loop fetches
            // offsets 50 and 100, keeping whole pages for up to 150 tracks; count 30 fetches only
            // the first page, which may hold up to 50.
            var finalResultCount = Math.Min(count, response.tracks.total);

            if (finalResultCount > MaxArtistBatchSize)
            {
                var total = finalResultCount;
                var totalBatches = (int)Math.Ceiling(total / (double)50);

                for (var batch = 1; batch < totalBatches; batch++)
                {
                    var nextResponse = await SearchTracksByArtistAsync(artistName, fields, limit: MaxArtistBatchSize, offset: MaxArtistBatchSize * batch);
                    playlistItems.AddRange(nextResponse.tracks.items);
                }
            }

            return playlistItems;
        }

        public async Task<SearchTracksResponse> SearchTracksByArtistAsync(string artistName, string fields = null, int? limit = null, int? offset = null)
        {
            Url url = new Url($"https://api.spotify.com/v1/search");
            // Puts the name inside Spotify's artist: field filter, and type=track limits the
            // results to tracks.
            url = url.SetQueryParam("q", $"artist:{artistName}");
            url = url.SetQueryParam("type", "track");

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);
            if (httpResponse.IsSuccessStatusCode)
            {
                string result = await httpResponse.Content.ReadAsStringAsync();

                SearchTracksResponse tracksResponse = JsonConvert.DeserializeObject<SearchTracksResponse>(result);
                return tracksResponse;
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }

        public async Task<SearchTracksResponse> SearchTracksAsync(string query, string fields = null, int? limit = null, int? offset = null)
        {
            Url url = new Url($"https://api.spotify.com/v1/search");
            url = url.SetQueryParam("q", query);
            url = url.SetQueryParam("type", "track");

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);

            // A 404 yields a response whose tracks is a new SearchTracksCollection; other failures
            // throw HttpRequestException from EnsureSuccessStatusCode rather than
            // SpotifyWebAPIException.
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new SearchTracksResponse { tracks = new SearchTracksCollection() };
            }

            httpResponse.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<SearchTracksResponse>(await httpResponse.Content.ReadAsStringAsync());
        }

        public async Task<SearchArtistResponse> SearchArtistsAsync(string artistName, string fields = null, int? limit = null, int? offset = null)
        {
            Url url = new Url($"https://api.spotify.com/v1/search");
            // The name is sent as the raw query, without the artist: filter used by
            // SearchTracksByArtistAsync.
            url = url.SetQueryParam("q", artistName);
            url = url.SetQueryParam("type", "artist");

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            var httpResponse = await GetDefaultClient().GetAsync(url);
            if (httpResponse.IsSuccessStatusCode)
            {
                var result = await httpResponse.Content.ReadAsStringAsync();

                var tracksResponse = JsonConvert.DeserializeObject<SearchArtistResponse>(result);
                return tracksResponse;
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }

        public async Task<SearchAllResponse> SearchAllAsync(string searchTerm,
            List<string> searchTypes, string market = null, string fields = null, int? limit = null, int? offset = null)
        {
            // Default used when searchTypes is null or empty; a non-empty list replaces it
            // entirely.
            string types = "album,artist,track,playlist";

            if (searchTypes != null && searchTypes.Any())
            {
                types = string.Join(",", searchTypes);
            }

            Url url = new Url($"https://api.spotify.com/v1/search");
            url = url.SetQueryParam("q", searchTerm);
            url = url.SetQueryParam("type", types);

            if (market != null)
            {
                url = url.SetQueryParam("market", market);
            }

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);
            if (httpResponse.IsSuccessStatusCode)
            {
                string result = await httpResponse.Content.ReadAsStringAsync();

                SearchAllResponse tracksResponse = JsonConvert.DeserializeObject<SearchAllResponse>(result);
                return tracksResponse;
            }

            throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
        }
        #endregion

        #region Users
        public async Task<UserResponse> GetUserAsync(string spotifyUsername, string fields = null)
        {
            Url url = new Url($"https://api.spotify.com/v1/users/");

            url = url.AppendPathSegment(spotifyUsername);

            if (fields != null)
            {
                url = url.SetQueryParam("fields", fields);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);
            // A missing user yields null; other failures throw HttpRequestException from
            // EnsureSuccessStatusCode.
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
            httpResponse.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<UserResponse>(await httpResponse.Content.ReadAsStringAsync());
        }
        #endregion


        #region Browse

        public async Task<BrowsePlaylistsResponse> GetBrowseFeaturedPlaylists(string country = null)
        {
            Url url = new Url($"https://api.spotify.com/v1/browse/featured-playlists");

            if (!string.IsNullOrWhiteSpace(country))
            {
                url = url.SetQueryParam("country", country);
            }

            // The limit is fixed at MaxArtistBatchSize and no offset is sent, so only the first
            // page of featured playlists is requested.
            url = url.SetQueryParam("limit", MaxArtistBatchSize);

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);

            if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<BrowsePlaylistsResponse>(await httpResponse.Content.ReadAsStringAsync());
        }

        public async Task<List<BrowseCategory>> GetAllBrowseCategoriesAsync(string region = null)
        {
            List<BrowseCategory> browseCategories = new List<BrowseCategory>();

            // Categories are fetched in pages of MaxArtistBatchSize; nothing is added when the
            // first page is null or reports a total of 0.
            BrowseCategoriesResponse categoriesResponse = await GetBrowseCategoriesAsync(region, MaxArtistBatchSize);

            if (categoriesResponse?.categories != null && categoriesResponse.categories.total > 0)
            {
                browseCategories.AddRange(categoriesResponse.categories.items);

                // Example: total 120 requests offsets 50 and 100 in turn; a page that comes back
                // null on 404 is skipped and the loop goes on.
                for (var offset = MaxArtistBatchSize; offset < categoriesResponse.categories.total; offset += MaxArtistBatchSize)
                {
                    BrowseCategoriesResponse browseCategories2 = await GetBrowseCategoriesAsync(region, MaxArtistBatchSize, offset);
                    if (browseCategories2 != null)
                    {
                        browseCategories.AddRange(browseCategories2.categories.items);
                    }
                }
            }

            return browseCategories;
        }

        public async Task<BrowseCategoriesResponse> GetBrowseCategoriesAsync(string country = null, int? limit = null, int? offset = null)
        {
            Url url = new Url($"https://api.spotify.com/v1/browse/categories");

            if (!string.IsNullOrWhiteSpace(country))
            {
                url = url.SetQueryParam("country", country);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);

            // A 404 yields null, which the GetAll callers test for; other failures throw from
            // EnsureSuccessStatusCode.
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            httpResponse.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<BrowseCategoriesResponse>(await httpResponse.Content.ReadAsStringAsync());
        }

        public async Task<List<SimplifiedPlaylist>> GetAllBrowseCategoryPlaylistsAsync(string categoryId, string region = null)
        {
            var result = await GetBrowseCategoryPlaylistsAsync(categoryId, region, MaxArtistBatchSize, 0);

            // Returns null, not an empty list, when the first page or its items are missing; a
            // category with an empty items list returns an empty list instead.
            if (result?.playlists?.items == null)
            {
                return null;
            }

            var categoryPlaylists = result.playlists.items.ToList();
            // Later pages start at offsets 50, 100 and so on while below total, and are appended
            // in request order.
            for (var batchStartIndex = MaxArtistBatchSize; batchStartIndex < result.playlists.total; batchStartIndex += MaxArtistBatchSize)
            {
                var batchResult = await GetBrowseCategoryPlaylistsAsync(categoryId, region, MaxArtistBatchSize, batchStartIndex);
                categoryPlaylists.AddRange(batchResult.playlists.items);
            }

            return categoryPlaylists;
        }

        public async Task<BrowsePlaylistsResponse> GetBrowseCategoryPlaylistsAsync(string categoryId, string country = null, int? limit = null, int? offset = null)
        {
            Url url = new Url($"https://api.spotify.com/v1/browse/categories/{categoryId}/playlists");

            if (!string.IsNullOrWhiteSpace(country))
            {
                url = url.SetQueryParam("country", country);
            }

            if (limit != null)
            {
                url = url.SetQueryParam("limit", limit);
            }

            if (offset != null)
            {
                url = url.SetQueryParam("offset", offset);
            }

            HttpResponseMessage httpResponse = await GetDefaultClient().GetAsync(url);

            if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            httpResponse.EnsureSuccessStatusCode();

            return JsonConvert.DeserializeObject<BrowsePlaylistsResponse>(await httpResponse.Content.ReadAsStringAsync());
        }
        #endregion


        #region Audio Analysis
        public async Task<IEnumerable<TrackAudioFeature>> GetAllAudioFeatureForTracksAsync(List<string> trackIds)
        {
            List<TrackAudioFeature> trackAudioFeatures = new List<TrackAudioFeature>();
            // Ids are sent 100 per request, one request after another; 250 ids give batches of
            // 100, 100 and 50.
            var batches = trackIds.Batch(100);

            foreach (IEnumerable<string> batch in batches)
            {
                AudioFeatureResponse currentBatch = await GetAudioFeatureForTracksAsync(batch.ToList());

                // A batch with a null or empty audio_features list adds nothing; null entries
                // inside a non-empty list are kept.
                if (currentBatch?.audio_features != null && currentBatch.audio_features.Any())
                {
                    trackAudioFeatures.AddRange(currentBatch.audio_features);
                }
            }

            return trackAudioFeatures;
        }

        protected async Task<AudioFeatureResponse> GetAudioFeatureForTracksAsync(List<string> trackIds)
        {
            Url url = new Url($"https://api.spotify.com/v1/audio-features");
            url = url.SetQueryParam("ids", string.Join(",", trackIds));
            HttpResponseMessage result = await GetDefaultClient().GetAsync(url);
            // A failure throws HttpRequestException, which ends GetAllAudioFeatureForTracksAsync
            // and loses the batches already gathered.
            result.EnsureSuccessStatusCode();

            // The body is read as bytes and decoded as UTF-8, whatever charset the response
            // headers may name.
            byte[] bytes = await result.Content.ReadAsByteArrayAsync();
            return JsonConvert.DeserializeObject<AudioFeatureResponse>(Encoding.UTF8.GetString(bytes, 0, bytes.Length));
        }
        #endregion

        /// <summary>
        /// Creates an authenticated API object from the stored client id, secret and cache store
        /// plus the given account and manager; on an instance made through the protected
        /// constructor these stored values are null.
        /// </summary>
        public AuthenticatedSpotifyWebApi GetAuthenticatedSession(ServiceAccount serviceAccount,
            IServiceAccountManager serviceAccountManager)
        {
            return new AuthenticatedSpotifyWebApi(serviceAccount, _clientId, _clientSecret, _cacheStore, serviceAccountManager);
        }
    }
}
