/*
 * Lets callers through at no more than 10 passes per second, using one static RateGate that every
 * instance of this class shares. The timed overload hands its wait limit and cancellation token
 * straight to the gate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RateGateAsync;
using Sony.Norraro.Contracts.Abstractions;

namespace Sony.Norraro.SpotifyWebAPI
{
    public class SpotifyRateLimiter : IRateLimiter
    {
        private static readonly RateGate _RateLimiter = new RateGate(10, TimeSpan.FromSeconds(1));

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
