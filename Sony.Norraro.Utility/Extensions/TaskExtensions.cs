/*
 * EnsureAllSuccessAsync waits for all the tasks and rethrows the first failure in a continuation
 * on the given or current scheduler. FireAndForget logs a task's exception only if the task
 * faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sony.Norraro.ErrorLogging;

namespace Sony.Norraro.Utility.Extensions
{
    public static class TaskExtensions
    {
        public static async Task EnsureAllSuccessAsync(this IEnumerable<Task> tasks, TaskScheduler scheduler = null)
        {
            await Task.WhenAll(tasks).ContinueWith(all => all.GetAwaiter().GetResult(), CancellationToken.None, TaskContinuationOptions.None, scheduler ?? TaskScheduler.Current);
        }

        public static void FireAndForget(this Task task)
        {
            task.ContinueWith(t => ErrorLoggingManager.Instance.LogError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
