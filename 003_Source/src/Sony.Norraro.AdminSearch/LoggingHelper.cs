/*
 * Formats an error line from the message, user guid and millisecond start time, and appends the
 * exception on a new line when one is passed.
 */
using System;

namespace Sony.Norraro.AdminSearch
{
    public static class LoggingHelper
    {
        public static string BuildErrorString(DateTime startTimeStamp, string message, Guid userGuid, Exception ex = null)
        {
            var errorString = $"{message} User: {userGuid}, request started: {startTimeStamp:yyyy-MM-dd HH:mm:ss.fff}";
            return ex == null ? errorString : errorString + Environment.NewLine + ex;
        }
    }
}
