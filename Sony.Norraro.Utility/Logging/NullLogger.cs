/*
 * Logger that discards every message, for callers that need an ILogger but no output.
 */
using System;

namespace Sony.Norraro.Utility.Logging
{
    public class NullLogger : ILogger
    {
        public void LogInformation(string message)
        {
        }

        public void LogError(string message, Exception exception)
        {
        }
    }
}
