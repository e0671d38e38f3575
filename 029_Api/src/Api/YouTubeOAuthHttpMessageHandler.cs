/*
 * Adds an OAuth bearer token to outgoing requests for one service account and refreshes that token
 * when it nears expiry or is rejected. SendAsync sets the Authorization header only when the
 * request has none, taking the token from GetAuthenticationTokenAsync, which refreshes through the
 * OAuth2 client once the stored token is within 10 seconds of its computed expiry. A 401 response
 * triggers one forced refresh and one resend. Each refresh is written to the account and persisted
 * through the service account manager, whose returned account replaces the held one.
 */
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.YouTube.Api
{
    public class YouTubeOAuthHttpMessageHandler : DelegatingHandler
    {
        /// <summary>
        /// Not readonly because each refresh replaces it with the account the manager returns.
        /// </summary>
        private ServiceAccount _serviceAccount;
        private readonly IServiceAccountManager _serviceAccountManager;
        private readonly GoogleOAuth2Api _googleOAuth2;

        public YouTubeOAuthHttpMessageHandler(
            ServiceAccount serviceAccount,
            IServiceAccountManager serviceAccountManager,
            GoogleOAuth2Api googleOAuth2,
            HttpMessageHandler innerHttpMessageHandler)
            : base(innerHttpMessageHandler)
        {
            _serviceAccount = serviceAccount;
            _serviceAccountManager = serviceAccountManager;
            _googleOAuth2 = googleOAuth2;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // An Authorization header already set by the caller is left untouched on the first
            // send.
            if (request.Headers.Authorization == null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAuthenticationTokenAsync());
            }

            var response = await base.SendAsync(request, cancellationToken);

            // Only one retry: a failed refresh throws, and if the resent request also returns 401,
            // that response is returned as is.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshedAccessToken = await RequestRefreshedAccessToken(_serviceAccount.RefreshToken);
                if (refreshedAccessToken == null || string.IsNullOrWhiteSpace(refreshedAccessToken.access_token))
                {
                    throw new Exception("Could not get access token by refresh token");
                }
                _serviceAccount = SaveAccessToken(_serviceAccount, refreshedAccessToken);
                // Overwrites the header even when the caller had supplied its own.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAuthenticationTokenAsync());
                response = await base.SendAsync(request, cancellationToken);
            }
            return response;
        }

        async Task<string> GetAuthenticationTokenAsync()
        {
            if (string.IsNullOrWhiteSpace(_serviceAccount.AccessToken))
            {
                throw new Exception("No access token for service account.");
            }
            // With no stored lifetime, the token is returned without any expiry check.
            if (_serviceAccount.AccessTokenExpiry.HasValue)
            {
                // Expiry is UpdatedDate plus AccessTokenExpiry seconds, e.g. updated at T with
                // 3600 gives T+3600s, so refreshing starts once the clock passes T+3590s.
                var accessTokenUpdatedDate = _serviceAccount.UpdatedDate.AddSeconds(_serviceAccount.AccessTokenExpiry.Value);
                if (accessTokenUpdatedDate < DateTime.UtcNow.Add(TimeSpan.FromSeconds(10))) // Offset by 10 seconds to ensure the token is still valid
                {
                    var refreshedAccessToken = await RequestRefreshedAccessToken(_serviceAccount.RefreshToken);
                    if (refreshedAccessToken == null || string.IsNullOrWhiteSpace(refreshedAccessToken.access_token))
                    {
                        throw new Exception("Could not get access token by refresh token");
                    }
                    _serviceAccount = SaveAccessToken(_serviceAccount, refreshedAccessToken);                    
                }
            }
            return _serviceAccount.AccessToken;
        }

        private ServiceAccount SaveAccessToken(ServiceAccount serviceAccount, GoogleOAuth2Api.AccessTokenResponse refreshedAccessToken)
        {
            // Writes to the held account rather than the parameter; at both call sites they are
            // the same object. Resetting UpdatedDate makes the next expiry check count from now.
            _serviceAccount.UpdatedDate = DateTime.UtcNow;
            _serviceAccount.AccessToken = refreshedAccessToken.access_token;
            // A missing or non-numeric expires_in keeps the previous lifetime.
            if (refreshedAccessToken.expires_in != null && int.TryParse(refreshedAccessToken.expires_in, out var exppiresInSeconds))
            {
                _serviceAccount.AccessTokenExpiry = exppiresInSeconds;
            }
            return _serviceAccountManager.SaveServiceAccount(serviceAccount);
        }

        private async Task<GoogleOAuth2Api.AccessTokenResponse> RequestRefreshedAccessToken(string refreshToken)
        {
            return await _googleOAuth2.RequestRefreshedAccessTokenAsync(refreshToken);
        }

        public static string Base64Encode(string plainText)
        {
            // Converts the text to UTF-8 bytes, then encodes those bytes as Base64.
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
    }
}
