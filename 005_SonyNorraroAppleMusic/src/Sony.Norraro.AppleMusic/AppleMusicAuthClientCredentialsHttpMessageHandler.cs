/*
 * An HTTP pipeline handler that sets a bearer token from the token generator on each outgoing
 * Apple Music request, then passes the request to the inner handler that the constructor requires.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.AppleMusic
{
    public class AppleMusicAuthClientCredentialsHttpMessageHandler : DelegatingHandler
    {
        private readonly AppleMusicTokenGenerator _tokenGenerator;

        public AppleMusicAuthClientCredentialsHttpMessageHandler(AppleMusicTokenGenerator tokenGenerator, HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            _tokenGenerator = tokenGenerator;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // GetJwtToken is called once per request, and any Authorization header already present
            // is overwritten.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokenGenerator.GetJwtToken());
            return base.SendAsync(request, cancellationToken);
        }
    }
}
