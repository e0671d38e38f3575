using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.Utility.Extensions
{
    public static class SearchExtensions
    {
        public static async Task ForEachAsync<T>(this IEnumerable<T> source, int maxParallel, Func<T, Task> body)
        {
            using (var semaphore = new SemaphoreSlim(maxParallel))
            {
                await Task.WhenAll(source.Select(async item =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        await body(item);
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
