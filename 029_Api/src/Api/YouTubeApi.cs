/*
 * Wraps read-only YouTube Data API v3 endpoints behind one shared HttpClient. Each request method
 * builds a Flurl Url for a fixed endpoint, sets the part and filter query parameters, sends a GET
 * through GetDefaultClient and deserializes the body with ReadAsAsync. GetAllPlaylistItemsAsync
 * and GetAllPlaylistsFromChannelAsync call the single-page methods repeatedly, passing each
 * response's nextPageToken back in. GetAllVideosAsync splits its ids into groups of at most 50 per
 * call. The service account manager, OAuth2 client and rate limiter are kept only so
 * GetAuthenticatedYoutubeApi can hand them to an authenticated variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Flurl;
using MoreLinq;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility;

namespace Sony.Norraro.YouTube.Api
{
    public class YouTubeApi
    {
        /// <summary>
        /// Built once per instance in BuildClient and reused by every request, so all calls from
        /// this instance share one handler chain.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly GoogleOAuth2Api _googleOAuth2Api;
        private readonly IRateLimiter _rateLimiter;
        private readonly string _key;
        /// <summary>
        /// Page size for the playlist paging calls and group size for the id batches in
        /// GetAllVideosAsync.
        /// </summary>
        private const int _MaxPlaylistBatchSize = 50;

        public YouTubeApi(IServiceAccountManager serviceAccountManager,
            GoogleOAuth2Api googleOAuth2Api,
            IRateLimiter rateLimiter,
            string key)
        {
            _serviceAccountManager = serviceAccountManager;
            _googleOAuth2Api = googleOAuth2Api;
            _rateLimiter = rateLimiter;
            _key = key;
            // The same rate limiter object is wired into this client and later passed to
            // authenticated instances, so they all throttle against it.
            _httpClient = BuildClient(rateLimiter, key);
        }

        private static HttpClient BuildClient(IRateLimiter rateLimiter, string key)
        {
            // Innermost layer is the network handler with gzip decompression, wrapped by a handler
            // that is given the rate limiter.
            var rateLimitedClient = new RateLimitedHttpMessageHandler(new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip }, rateLimiter);
            // The key handler is outermost, so it sees each request before the rate-limited and
            // network handlers do.
            var httpClient = new HttpClient(new ApiKeyHttpClientHandler(key) { InnerHandler = rateLimitedClient });

            // Asks for gzip responses; the inner handler's AutomaticDecompression inflates them
            // before ReadAsAsync reads the content.
            httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Norraro/1.0 (gzip)");
            return httpClient;
        }

        /// <summary>
        /// Takes a ready client and sets nothing else, so the account manager, OAuth2 client and
        /// rate limiter stay null on instances built this way.
        /// </summary>
        protected YouTubeApi(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Every request method gets its client through here rather than from the field.
        /// </summary>
        protected HttpClient GetDefaultClient()
        {
            return _httpClient;
        }

        /// <summary>
        /// Sends all ids in one request as a comma-joined id parameter, e.g. [a, b] becomes id=a,b;
        /// the status code is not checked before the body is read.
        /// </summary>
        public async Task<ChannelResponse> GetChannelsAsync(List<string> channelIds)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/channels");

            url.SetQueryParam("part", "snippet,contentDetails,statistics", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("id", string.Join(",", channelIds), isEncoded: false, nullValueHandling: NullValueHandling.Ignore);

            var httpResponseMessage = await GetDefaultClient().GetAsync(url);
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<ChannelResponse>();
            return algorithmsResponse;
        }

        public async Task<ChannelSectionResponse> GetChannelSectionsAsync(string channelId)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/channelSections");

            url.SetQueryParam("part", "snippet,contentDetails", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("channelId", channelId, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);

            var httpResponseMessage = await GetDefaultClient().GetAsync(url);
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<ChannelSectionResponse>();
            return algorithmsResponse;
        }

        /// <summary>
        /// Looks up one playlist by id and returns the first item, or null when the response's
        /// items list is empty.
        /// </summary>
        public async Task<Playlist> GetPlaylistAsync(string playlistId)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/playlists");

            url.SetQueryParam("part", "snippet", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("id", playlistId, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);

            var httpResponseMessage = await GetDefaultClient().GetAsync(url);
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<PlaylistResponse>();
            return algorithmsResponse.items.FirstOrDefault();
        }

        /// <summary>
        /// Returns a single page; pageToken is added only for a non-empty token, so the default
        /// null fetches the first page.
        /// </summary>
        public async Task<PlaylistResponse> GetPlaylistsForChannelAsync(string channelId, int maxPlaylistBatchSize = _MaxPlaylistBatchSize, string nextPageToken = null)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/playlists");

            url.SetQueryParam("part", "snippet", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("channelId", channelId, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("maxResults", maxPlaylistBatchSize, nullValueHandling: NullValueHandling.Ignore);
            if (!string.IsNullOrEmpty(nextPageToken))
            {
                url.SetQueryParam("pageToken", nextPageToken, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            }

            var httpResponseMessage = await GetDefaultClient().GetAsync(url);
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<PlaylistResponse>();
            return algorithmsResponse;
        }

        /// <summary>
        /// Get YouTube videos details.
        /// </summary>
        /// <param name="videoIds">Identifies the YouTube video IDs for the resources that you are retrieving. In a video resource, the id property specifies the video's ID.</param>

        public async Task<VideoListResponse> GetVideosAsync(IEnumerable<string> videoIds)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/videos");

            // Requests every listed part so one call returns the full record for each video; the
            // ids go out comma-joined in a single request.
            url.SetQueryParam("part", "id,snippet,contentDetails,liveStreamingDetails,localizations,player,recordingDetails,statistics,status,topicDetails", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("id", string.Join(",", videoIds), isEncoded: false, nullValueHandling: NullValueHandling.Ignore);

            var httpResponseMessage = await GetDefaultClient().GetAsync(url);
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<VideoListResponse>();
            return algorithmsResponse;
        }

        /// <summary>
        /// Gets all videos for a given set of video IDs.
        /// </summary>
        public async Task<List<FullVideoItem>> GetAllVideosAsync(List<string> videoIds)
        {
            var million = new List<FullVideoItem>();
            // MoreLinq's Batch yields consecutive groups of at most 50, e.g. 120 ids give calls of
            // 50, 50 and 20, awaited one after another and appended in that order.
            foreach (var streamBatch in videoIds.Batch(_MaxPlaylistBatchSize))
            {
                var response = await GetVideosAsync(streamBatch);
                million.AddRange(response.items);
            }
            return million;
        }

        /// <summary>
        /// Gets all PlaylistItems for a given playlist.
        /// </summary>
        public async Task<List<PlaylistItem>> GetAllPlaylistItemsAsync(string playlistId)
        {
            // First page at the default size of 50; null here means the playlist returned 404, and
            // that null is passed to the caller instead of an empty list.
            var playlistItemsResponse = await GetPlaylistItemsAsync(playlistId);
            if (playlistItemsResponse == null)
            {
                return null;
            }
            var allItems = new List<PlaylistItem>();
            allItems.AddRange(playlistItemsResponse.items);
            // Loops until a page arrives with an empty or blank nextPageToken, feeding each token
            // into the next request.
            while (!string.IsNullOrWhiteSpace(playlistItemsResponse.nextPageToken))
            {
                playlistItemsResponse = await GetPlaylistItemsAsync(playlistId, _MaxPlaylistBatchSize, playlistItemsResponse.nextPageToken);
                allItems.AddRange(playlistItemsResponse.items);
            }
            return allItems;
        }

        public async Task<List<Playlist>> GetAllPlaylistsFromChannelAsync(string channelId)
        {
            // First page of the channel's playlists; a null response passes straight through to
            // the caller.
            var playlistResponse = await GetPlaylistsForChannelAsync(channelId);
            if (playlistResponse == null)
            {
                return null;
            }
            var allItems = new List<Playlist>();
            allItems.AddRange(playlistResponse.items);
            // Same token loop as GetAllPlaylistItemsAsync: stops at the first page whose
            // nextPageToken is blank.
            while (!string.IsNullOrWhiteSpace(playlistResponse.nextPageToken))
            {
                playlistResponse = await GetPlaylistsForChannelAsync(channelId, _MaxPlaylistBatchSize, playlistResponse.nextPageToken);
                allItems.AddRange(playlistResponse.items);
            }
            return allItems;
        }

        public async Task<playlistItemListResponse> GetPlaylistItemsAsync(string playlistId, int amount = _MaxPlaylistBatchSize, string pageToken = null)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/playlistItems");

            url.SetQueryParam("part", "id,snippet,status", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("playlistId", playlistId, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("maxResults", amount, nullValueHandling: NullValueHandling.Ignore);
            // Blank tokens are skipped too, matching the paging loop's own stop test.
            if (!string.IsNullOrWhiteSpace(pageToken))
            {
                url.SetQueryParam("pageToken", pageToken, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            }

            var httpResponseMessage = await GetDefaultClient().GetAsync(url);
            // A missing playlist is reported as null instead of an exception; any other
            // non-success status makes EnsureSuccessStatusCode throw HttpRequestException.
            if (httpResponseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            httpResponseMessage.EnsureSuccessStatusCode();
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<playlistItemListResponse>();
            return algorithmsResponse;
        }

        /// <summary>
        /// Search for YouTube Videos.
        /// </summary>
        /// <param name="searchQuery">The query term to search for.</param>
        /// <param name="maxResults">The parameter value specifies the maximum number of items that should be returned in the result set. Acceptable values are 0 to 50, inclusive. The default value is 5.</param>
        public async Task<SearchResponse> SearchVideosAsync(string searchQuery, int maxResults, CancellationToken cancellationToken)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/search");

            url.SetQueryParam("part", "snippet", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("type", "video", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("q", searchQuery, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("maxResults", maxResults, nullValueHandling: NullValueHandling.Ignore);

            // The token cancels both the request and the body read.
            var httpResponseMessage = await GetDefaultClient().GetAsync(url, cancellationToken);
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<SearchResponse>(cancellationToken);
            return algorithmsResponse;
        }

        /// <summary>
        /// Search for YouTube Videos and Category.
        /// </summary>
        /// <param name="channelId">Required. Indicates that the API response should only contain resources created by the channel</param>
        /// <param name="maxResults">The parameter value specifies the maximum number of items that should be returned in the result set. Acceptable values are 0 to 50, inclusive. The default value is 5.</param>
        public async Task<SearchResponse> SearchMusicVideosByChannelAsync(string channelId, int maxResults, CancellationToken cancellationToken)
        {
            var url = new Url("https://www.googleapis.com/youtube/v3/search");

            url.SetQueryParam("part", "snippet", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("type", "video", isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            // Fixes the category filter to id 10 and restricts results to the given channel;
            // unlike SearchVideosAsync, no query term is sent.
            url.SetQueryParam("videoCategoryId", 10, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("channelId", channelId, isEncoded: false, nullValueHandling: NullValueHandling.Ignore);
            url.SetQueryParam("maxResults", maxResults, nullValueHandling: NullValueHandling.Ignore);

            var httpResponseMessage = await GetDefaultClient().GetAsync(url, cancellationToken);
            var algorithmsResponse = await httpResponseMessage.Content.ReadAsAsync<SearchResponse>(cancellationToken);
            return algorithmsResponse;
        }

        public AuthenticatedYoutubeApi GetAuthenticatedYoutubeApi(ServiceAccount serviceAccount)
        {
            // Passes this instance's account manager, OAuth2 client and rate limiter to the new
            // instance; the API key is not passed on.
            return new AuthenticatedYoutubeApi(serviceAccount,
                _serviceAccountManager,
                _googleOAuth2Api,
                _rateLimiter);
        }
    }
}
