// Stands in for RateGateAsync.RateGate: at most `occurrences` entries per `timeUnit`; each entry frees its slot one time unit later.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RateGateAsync
{
    public class RateGate
    {
        private readonly SemaphoreSlim _semaphore;
        private readonly TimeSpan _timeUnit;

        public RateGate(int occurrences, TimeSpan timeUnit)
        {
            if (occurrences <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(occurrences));
            }
            if (timeUnit <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(timeUnit));
            }
            _timeUnit = timeUnit;
            _semaphore = new SemaphoreSlim(occurrences, occurrences);
        }

        public Task WaitToProceedAsync()
        {
            return WaitToProceedAsync(Timeout.InfiniteTimeSpan, CancellationToken.None);
        }

        public async Task<bool> WaitToProceedAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var entered = await _semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            if (entered)
            {
                Task.Delay(_timeUnit).ContinueWith(_ => _semaphore.Release(), TaskScheduler.Default);
            }
            return entered;
        }
    }
}
