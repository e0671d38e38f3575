using System;
using System.Threading.Tasks;
using RateGateAsync;
using Sony.Norraro.Contracts.Abstractions;

namespace Sony.Norraro.DeezerAPI
{
    public class DeezerRateLimiter : IRateLimiter
    {
        /// <summary>
        /// Deezer is 50/5, but we do 15/5 so we don't get close to the limit
        /// </summary>
        private static readonly RateGate _RateLimiter = new RateGate(15, TimeSpan.FromSeconds(5));

        public async Task WaitToProceedAsync()
        {
            await _RateLimiter.WaitToProceedAsync();
        }

        public async Task WaitToProceedAsync(TimeSpan timeSpan, System.Threading.CancellationToken cancellationToken)
        {
            await _RateLimiter.WaitToProceedAsync(timeSpan, cancellationToken);
        }
    }
}
