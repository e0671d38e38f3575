using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sony.Norraro.ErrorLogging;

namespace Sony.Norraro.Utility.Extensions
{
    public static class SpotifyApiExtensions
    {
        public static async Task EnsureAllSuccessAsync(this IEnumerable<Task> tasks, TaskScheduler scheduler = null)
        {
            await Task.WhenAll(tasks).ContinueWith(all => all.GetAwaiter().GetResult(), CancellationToken.None, TaskContinuationOptions.None, scheduler ?? TaskScheduler.Current);
        }

        public static void FireAndForget(this Task task)
        {
            task.ContinueWith(t => ErrorLoggingManager.Instance.LogError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static IEnumerable<T> GetIndividualFlags<T>(this T flags) where T : struct, Enum
        {
            var value = Convert.ToInt64(flags);
            return Enum.GetValues(typeof(T)).Cast<T>().Where(f => Convert.ToInt64(f) == 0 ? value == 0 : flags.HasFlag(f));
        }
    }
}
