/*
 * Trades a refresh token for a new access token by posting a form to a Google OAuth2 token
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sony.Norraro.YouTube.Api
{
    public class GoogleOAuth2Api
    {
        private readonly HttpClient _client;
        private readonly string _clientId;
        private readonly string _clientSecret;

        public GoogleOAuth2Api(string clientId = "", string clientSecret = "", string baseAddress = "https://oauth2.googleapis.com/")
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _client = new HttpClient { BaseAddress = new Uri(baseAddress) };
        }

        public async Task<AccessTokenResponse> RequestRefreshedAccessTokenAsync(string refreshToken)
        {
            var form = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", refreshToken }
            };
            // Client credentials are added only when a client id was given, and the secret is sent
            // along with it even when empty.
            if (!string.IsNullOrEmpty(_clientId))
            {
                form.Add("client_id", _clientId);
                form.Add("client_secret", _clientSecret);
            }

            var response = await _client.PostAsync("token", new FormUrlEncodedContent(form));
            // Any non-success reply returns null and does not throw, so callers must check for
            // null.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadAsAsync<AccessTokenResponse>();
        }

        public class AccessTokenResponse
        {
            public string access_token { get; set; }
            /// <summary>
            /// expires_in is kept as a string here and is not parsed.
            /// </summary>
            public string expires_in { get; set; }
        }
    }
}
