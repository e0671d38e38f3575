/*
 * Runs an async action and logs the elapsed milliseconds with the request data: as information on
 * success, or as an error with the exception on failure, after which the original exception is
 * rethrown with its stack intact.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Sony.Norraro.Utility.Logging
{
    public static class LogActionWrapper
    {
        public static async Task<T> Execute<T>(Func<Task<T>> action, ILogger logger, string actionName, string requestData)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var result = await action();
                logger.LogInformation($"{actionName} finished in {stopwatch.ElapsedMilliseconds} ms. Request: {requestData}");
                return result;
            }
            catch (Exception exception)
            {
                logger.LogError($"{actionName} failed after {stopwatch.ElapsedMilliseconds} ms. Request: {requestData}", exception);
                throw;
            }
        }
    }
}
