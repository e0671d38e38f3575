/*
 * Paces outgoing HTTP calls: each request first awaits the given IRateLimiter's WaitToProceedAsync
 * and only then passes to the inner handler, so the limiter decides when every request through
 * this handler leaves.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Abstractions;

namespace Sony.Norraro.Utility
{
    public class RateLimitedHttpMessageHandler : DelegatingHandler
    {
        private readonly IRateLimiter _rateLimiter;

        public RateLimitedHttpMessageHandler(HttpMessageHandler innerHandler, IRateLimiter rateLimiter) : base(innerHandler)
        {
            _rateLimiter = rateLimiter;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await _rateLimiter.WaitToProceedAsync();
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
