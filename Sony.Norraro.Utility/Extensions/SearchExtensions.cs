using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sony.Norraro.Utility.ConsoleUtility;

namespace Sony.Norraro.Utility.Extensions
{
    public static class SearchExtensions
    {
        public static async Task ForEachAsync<T>(this IEnumerable<T> source, int maxParallel, Func<T, Task> body, ConsoleProgressBarCount progress = null)
        {
            using (var semaphore = new SemaphoreSlim(maxParallel))
            {
                await Task.WhenAll(source.Select(async item =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        await body(item);
                        progress?.Increment();
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
            }
        }
    }
}
