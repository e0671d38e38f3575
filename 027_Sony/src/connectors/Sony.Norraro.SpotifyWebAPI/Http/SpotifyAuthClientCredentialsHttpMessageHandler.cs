/*
 * Adds a client-credentials bearer token to every request that passes through this handler.
 * SendAsync gets the token from GetAccessTokenAsync, which runs under a one-slot semaphore. That
 * method reuses the cached token until 10 seconds before its lifetime ends. Otherwise it posts the
 * client id and secret as Basic auth to the token URI. The token request goes out through
 * base.SendAsync, so it reaches the inner handler directly and gets no bearer header of its own.
 */
using Sony.Norraro.SpotifyWebAPI.Model;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.SpotifyWebAPI
{
    public class SpotifyAuthClientCredentialsHttpMessageHandler : DelegatingHandler
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly Uri _tokenUri;
        private readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);

        private string _accessToken;
        private DateTime _accessTokenExpiry;

        public SpotifyAuthClientCredentialsHttpMessageHandler(string clientId, string clientSecret, HttpMessageHandler httpMessageHandler,
            string accountsBaseUrl = "https://accounts.spotify.com/")
            : base(httpMessageHandler)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            // The path is resolved against the accounts base. If the base had no trailing slash,
            // its last path segment would be replaced by api/token.
            _tokenUri = new Uri(new Uri(accountsBaseUrl), "api/token");
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync(cancellationToken));

            return await base.SendAsync(request, cancellationToken);
        }

        private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            // Waiting for the lock can be cancelled. The wait comes before the try, so Release
            // only runs after a successful wait.
            await _tokenLock.WaitAsync(cancellationToken);
            try
            {
                if (_accessToken == null || _accessTokenExpiry < DateTime.UtcNow)
                {
                    var tokenRequest = new HttpRequestMessage(HttpMethod.Post, _tokenUri);
                    tokenRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", SpotifyAuthorizationCodeHttpMessageHandler.Base64Encode(_clientId + ":" + _clientSecret));
                    tokenRequest.Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "client_credentials" } });

                    var response = await base.SendAsync(tokenRequest, cancellationToken);
                    // If the token request fails it throws here, and the original request is never
                    // sent.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw SpotifyWebAPIException.FromHttpResponseMessage(response);
                    }

                    var token = await response.Content.ReadAsAsync<AutenticationResponse>(cancellationToken);
                    _accessToken = token.access_token;
                    // expires_in counts seconds from now, so a reply of 3600 sets the expiry 3590
                    // seconds ahead.
                    _accessTokenExpiry = DateTime.UtcNow.AddSeconds(token.expires_in - 10);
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
