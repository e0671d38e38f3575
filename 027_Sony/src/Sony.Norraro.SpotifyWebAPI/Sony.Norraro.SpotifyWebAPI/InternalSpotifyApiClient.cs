/*
 * Fetches an artist's listener insights from an internal backend and sends a bearer token with
 * each request, taking the token from a separate token URL. GetArtistInfoAsync calls
 * GetAccessTokenAsync before every request. That method keeps one cached token and reuses it until
 * just before it expires, then fetches a new one. A one-slot semaphore lets only one caller
 * refresh at a time. The token fetch and the artist requests use the same HttpClient.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Flurl;
using Newtonsoft.Json;
using NLog;
using Sony.Norraro.SpotifyWebAPI.Model;

namespace Sony.Norraro.SpotifyWebAPI
{
    public class InternalSpotifyApiClient
    {
        private readonly Logger _logger;
        private readonly HttpClient _client;
        private readonly string _accessTokenUrl;
        private readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);

        private string _accessToken;
        private DateTimeOffset _accessTokenExpiry;

        public InternalSpotifyApiClient(Logger logger, string baseUrl = "https://spclient.wg.spotify.com/",
            string accessTokenUrl = "https://open.spotify.com/get_access_token?reason=transport&productType=web_player")
        {
            _logger = logger;
            _accessTokenUrl = accessTokenUrl;
            // Cookies are turned off on the handler, so it does not store or send any cookies, and
            // gzip and deflate bodies are decompressed on arrival.
            _client = new HttpClient(new HttpClientHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            {
                BaseAddress = new Uri(baseUrl)
            };
        }

        public async Task<ArtistInfoResponse> GetArtistInfoAsync(string artistId)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Url("open-backend-2/v1/artists").AppendPathSegment(artistId).ToString());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync());

            HttpResponseMessage httpResponse = await _client.SendAsync(request);

            // A 404 means the artist is unknown, so the caller gets null and no exception; every
            // other non-success status throws.
            if (httpResponse.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!httpResponse.IsSuccessStatusCode)
            {
                throw SpotifyWebAPIException.FromHttpResponseMessage(httpResponse);
            }

            return JsonConvert.DeserializeObject<ArtistInfoResponse>(await httpResponse.Content.ReadAsStringAsync());
        }

        private async Task<string> GetAccessTokenAsync()
        {
            await _tokenLock.WaitAsync();
            try
            {
                // A missing or expired token starts a refresh, and the lock makes this check and
                // the refresh happen as one step.
                if (_accessToken == null || _accessTokenExpiry < DateTimeOffset.UtcNow)
                {
                    _logger.Debug("Requesting access token for the internal Spotify API");

                    var token = JsonConvert.DeserializeObject<WebPlayerAccessToken>(await _client.GetStringAsync(_accessTokenUrl));
                    _accessToken = token.accessToken;
                    // The expiry is moved 10 seconds earlier, so a timestamp of 1,000,000 ms
                    // counts as expired from 990,000 ms on.
                    _accessTokenExpiry = DateTimeOffset.FromUnixTimeMilliseconds(token.accessTokenExpirationTimestampMs).AddSeconds(-10);
                }

                return _accessToken;
            }
            finally
            {
                _tokenLock.Release();
            }
        }
    }
}
