/*
 * Builds GET requests for the Last.fm web service and deserializes successful JSON replies into
 * response models with Json.NET. Every method follows the same path. It composes a query carrying
 * the API key and format=json, awaits GetAsync on the shared HttpClient, and on a success status
 * reads and deserializes the body. Any other status throws a plain Exception, and transport or
 * JSON errors pass through uncaught, so callers must catch. Text arguments are percent-escaped,
 * with null sent as an empty value. Optional numeric limits and pages go through Flurl and are
 * added only when given.
 */
using System;
using System.Threading.Tasks;
using Flurl;
using Newtonsoft.Json;
using System.Net.Http;
using NullValueHandling = Flurl.NullValueHandling;


namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class LastFmApi
    {
        /// <summary>
        /// Sent as the api_key parameter of every request.
        /// </summary>
        private readonly string _lastFmApiKey;
        private readonly string _lastFmSecretKey;
        /// <summary>
        /// Supplied by the caller and shared by all requests; this class never disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;

        public LastFmApi(string lastFmApiKey, string lastFmSecretKey, HttpClient httpClient)
        {
            _lastFmApiKey = lastFmApiKey;
            _lastFmSecretKey = lastFmSecretKey;
            _httpClient = httpClient;
        }

        public async Task<TopTagsResponse> GetArtistTopTagsAsync(string artist)
        {
            // Uri.EscapeDataString throws on null, hence the ?? fallback, so a null artist is sent
            // as an empty artist= value; escaping keeps reserved characters from splitting the
            // query, e.g. "Simon & Garfunkel" becomes Simon%20%26%20Garfunkel.
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&artist={Uri.EscapeDataString(artist ?? string.Empty)}&method=artist.getTopTags";
            var response = await _httpClient.GetAsync(url);
            // Only a success status yields a result; the caller never gets null for an HTTP
            // failure, only this exception.
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TopTagsResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get artist top tags from lastfm");
        }

        public async Task<TopTagsResponse> GetTrackTopTagsAsync(string artist, string track)
        {
            // Artist and track are escaped separately, each with its own empty-string fallback for
            // null.
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&artist={Uri.EscapeDataString(artist ?? string.Empty)}&track={Uri.EscapeDataString(track ?? string.Empty)}&method=track.getTopTags";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TopTagsResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get track top tags from lastfm");
        }

        public async Task<ArtistInfoResponse> GetArtistAsync(string artist, bool autoCorrect = false)
        {
            // The bool is formatted with its ToString, so the query carries autocorrect=True or
            // autocorrect=False.
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&artist={Uri.EscapeDataString(artist ?? string.Empty)}&autocorrect={autoCorrect}&method=artist.getInfo";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ArtistInfoResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get artist info from lastfm");
        }

        public async Task<SimilarArtistsResponse> GetSimilarArtistsAsync(string artistName)
        {
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&artist={Uri.EscapeDataString(artistName ?? string.Empty)}&method=artist.getSimilar";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<SimilarArtistsResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception($"Could not get similar artist from lastfm for {artistName}");
        }

        public async Task<ArtistSearchResponse> SearchArtistAsync(string artistName)
        {
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&artist={Uri.EscapeDataString(artistName ?? string.Empty)}&method=artist.search";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ArtistSearchResponse>(await response.Content.ReadAsStringAsync());
            }

            // Unlike the other methods, this message also carries the HTTP status code.
            throw new Exception($"Could not artist search result from lastfm for artist {artistName}, response statusCode: {response.StatusCode}");

        }

        public async Task<TagTopArtistsResponse> GetTopArtistsForTagAsync(string tag)
        {
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&tag={Uri.EscapeDataString(tag ?? string.Empty)}&method=tag.getTopArtists";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TagTopArtistsResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get tag top artists from lastfm");
        }

        public async Task<TagTopTracksResponse> GetTopTracksForTagAsync(string tag, int? limit)
        {
            // A null limit becomes 50 here, which makes limit.Value on the next line safe.
            limit = limit ?? 50;
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&tag={Uri.EscapeDataString(tag ?? string.Empty)}&limit={limit.Value}&method=tag.getTopTracks";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TagTopTracksResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception($"Could not get tag top tracks from lastfm for tag {tag}");
        }

        public async Task<SimilarTagsResponse> GetSimilarTagsAsync(string tag)
        {
            var url = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&tag={Uri.EscapeDataString(tag ?? string.Empty)}&method=tag.getSimilar";
            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<SimilarTagsResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get tag similar tags from lastfm");
        }

        public async Task<ChartTopArtistsResponse> GetChartTopArtistsAsync(int? limit = null)
        {
            // A Flurl Url is used so that optional parameters can be appended only when present.
            var str = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&method=chart.getTopArtists";
            var url = new Url(str);
            if (limit.HasValue)
            {
                // Added only when a value is given, so leaving it out lets the service apply its
                // own default; the null handling never triggers because limit is non-null here.
                url.SetQueryParam("limit", limit, NullValueHandling.Remove);
            }
            // Converted back to a plain string for HttpClient.GetAsync.
            var response = await _httpClient.GetAsync((string)url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<ChartTopArtistsResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get top artists from lastfm");
        }

        public async Task<GeoTopArtistsResponse> GetGeoTopArtistsAsync(string country, int? limit)
        {
            var str = $"http://ws.audioscrobbler.com/2.0/?format=json&api_key={_lastFmApiKey}&method=geo.getTopArtists";
            var url = new Url(str);
            // false tells Flurl the value is not yet encoded, so it escapes the country itself;
            // with NullValueHandling.Remove a null country drops the parameter instead of sending
            // it empty.
            url.SetQueryParam("country", country, false, NullValueHandling.Remove);
            if (limit.HasValue)
            {
                url.SetQueryParam("limit", limit, NullValueHandling.Remove);
            }
            var response = await _httpClient.GetAsync((string)url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<GeoTopArtistsResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get top artists from lastfm");
        }

        public async Task<LibraryTopArtistResponse> GetTopArtistsForUserAsync(
            string user,
            int? limit = null,
            int? page = null)
        {
            // Only user is escaped here; limit and page are appended afterwards, each one only
            // when supplied.
            var str = $"http://ws.audioscrobbler.com/2.0/?method=library.getartists&api_key={_lastFmApiKey}&user={Uri.EscapeDataString(user ?? string.Empty)}&format=json";
            var url = new Url(str);
            if (limit.HasValue)
            {
                url.SetQueryParam("limit", limit, NullValueHandling.Remove);
            }
            if (page.HasValue)
            {
                url.SetQueryParam("page", page, NullValueHandling.Remove);
            }

            var response = await _httpClient.GetAsync((string)url);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<LibraryTopArtistResponse>(await response.Content.ReadAsStringAsync());
            }

            throw new Exception("Could not get top artists from lastfm");
        }
    }
}
