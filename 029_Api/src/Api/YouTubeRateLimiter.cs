/*
 * Implements IRateLimiter by delegating both wait methods to one RateGate.
 */
using RateGateAsync;
using Sony.Norraro.Contracts.Abstractions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.YouTube.Api
{
    public class YouTubeRateLimiter : IRateLimiter
    {
        /// <summary>
        /// Static, so every instance in the process shares this single gate.
        /// </summary>
        private static readonly RateGate _RateLimiter = new RateGate(10, TimeSpan.FromSeconds(10)); // 10 calls per 10 seconds.

        public async Task WaitToProceedAsync()
        {
            await _RateLimiter.WaitToProceedAsync();
        }

        public async Task WaitToProceedAsync(TimeSpan timeSpan, CancellationToken cancellationToken)
        {
            await _RateLimiter.WaitToProceedAsync(timeSpan, cancellationToken);
        }
    }
}
