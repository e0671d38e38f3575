using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface IRateLimiter
    {
        /// <summary>
        /// Waits until the rate limiter allows another event.
        /// </summary>
        Task WaitToProceedAsync();

        /// <summary>
        /// Waits until time has passed.
        /// </summary>
        /// <param name="timeSpan">
        /// The time span.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation Token.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        Task WaitToProceedAsync(TimeSpan timeSpan, CancellationToken cancellationToken);
    }
}
