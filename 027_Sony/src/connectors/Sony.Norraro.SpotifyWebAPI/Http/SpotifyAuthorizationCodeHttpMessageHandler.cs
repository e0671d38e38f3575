/*
 * Attaches a bearer access token to each outgoing request and keeps that token current for a
 * stored service account. Before sending, it refreshes the token once its recorded lifetime has
 * run out, and after a 401 reply it refreshes anyway and sends the request once more. A refresh
 * posts the account's refresh token to the Spotify accounts token endpoint with client
 * credentials, writes the new token onto the account and persists it through the account manager.
 */
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.SpotifyWebAPI.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.SpotifyWebAPI
{
    public class SpotifyAuthorizationCodeHttpMessageHandler : DelegatingHandler
    {
        /// <summary>
        /// Not readonly, because each refresh replaces it with the account the manager returns from
        /// saving.
        /// </summary>
        ServiceAccount _serviceAccount;
        readonly IServiceAccountManager _serviceAccountManager;


        readonly string _clientId;
        readonly string _clientSecret;

        public SpotifyAuthorizationCodeHttpMessageHandler(ServiceAccount serviceAccount,
            IServiceAccountManager serviceAccountManager, string clientId, string clientSecret, HttpMessageHandler httpMessageHandler)
            : base(httpMessageHandler)
        {
            _serviceAccount = serviceAccount;
            _serviceAccountManager = serviceAccountManager;
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A caller-supplied Authorization header is left as is, so no token lookup or expiry
            // check happens then.
            if (request.Headers.Authorization == null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAuthenticationTokenAsync());

            var response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Refreshes even when the recorded expiry says the token is still valid; the
                // second send's response is returned whatever its status.
                var refreshedAccessToken = await RequestRefreshedAccessToken(_serviceAccount.RefreshToken);

                if (refreshedAccessToken == null || string.IsNullOrWhiteSpace(refreshedAccessToken.access_token))
                    throw new Exception("Could not get access token by refresh token");

                _serviceAccount = SaveAccessToken(_serviceAccount, refreshedAccessToken);

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAuthenticationTokenAsync());

                response = await base.SendAsync(request, cancellationToken);
            }

            return response;
        }

        async Task<string> GetAuthenticationTokenAsync()
        {
            //get the current access token
            if (string.IsNullOrWhiteSpace(_serviceAccount.AccessToken))
                throw new Exception("No access token for service account.");

            if (_serviceAccount.AccessTokenExpiry.HasValue)
            {
                // Expiry is counted from the last save time: UpdatedDate 12:00:00 with 3600
                // seconds gives 13:00:00, and a refresh happens only once the clock is past
                // 13:00:10. With no expiry value the stored token is returned unchanged.
                var currentAccessTokenExpiryTime = (_serviceAccount.UpdatedDate).AddSeconds(_serviceAccount.AccessTokenExpiry.Value);


                if (currentAccessTokenExpiryTime < DateTime.Now.Add(TimeSpan.FromSeconds(-10)))
                {
                    var refreshedAccessToken = await RequestRefreshedAccessToken(_serviceAccount.RefreshToken);

                    if (refreshedAccessToken == null || string.IsNullOrWhiteSpace(refreshedAccessToken.access_token))
                        throw new Exception("Could not get access token by refresh token");

                    _serviceAccount = SaveAccessToken(_serviceAccount, refreshedAccessToken);
                }
            }

            return _serviceAccount.AccessToken;
        }

        /// <summary>
        /// Writes the new values onto the held account, saves the passed account (callers pass that
        /// same held account) and returns the manager's result for the caller to store back.
        /// </summary>
        private ServiceAccount SaveAccessToken(ServiceAccount serviceAccount, AutenticationResponse refreshedAccessToken)
        {
            _serviceAccount.UpdatedDate = DateTime.Now;
            _serviceAccount.AccessToken = refreshedAccessToken.access_token;
            _serviceAccount.AccessTokenExpiry = refreshedAccessToken.expires_in;

            return _serviceAccountManager.SaveServiceAccount(serviceAccount);
        }

        /// <summary>
        /// The response body is read as an AutenticationResponse without checking the status code,
        /// so callers test for a null result or an empty access_token.
        /// </summary>
        async Task<AutenticationResponse> RequestRefreshedAccessToken(string refreshToken)
        {
            var client = new HttpClient();

            var values = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken }
            };

            var authorizationHeader = Base64Encode(_clientId + ":" + _clientSecret);

            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, "https://accounts.spotify.com/api/token");
            tokenRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", authorizationHeader);
            tokenRequest.Content = new FormUrlEncodedContent(values);
            var response = await client.SendAsync(tokenRequest);
            var res = await response.Content.ReadAsAsync<Model.AutenticationResponse>();

            return res;
        }

        /// <summary>
        /// Turns UTF-8 bytes into Base64, used here to form the Basic credential from
        /// clientId:clientSecret.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

    }
}
