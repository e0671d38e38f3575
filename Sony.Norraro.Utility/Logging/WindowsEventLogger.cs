/*
 * Writes messages to the Windows event log under the Norraro source and appends the exception text
 * to errors. Any exception thrown while writing, such as one from a missing source or missing
 * rights, is caught and dropped, so a logging failure does not reach the caller.
 */
using System;
using System.Diagnostics;

namespace Sony.Norraro.Utility.Logging
{
    public class WindowsEventLogger : ILogger
    {
        private const string Source = "Norraro";

        public void LogInformation(string message)
        {
            Write(message, EventLogEntryType.Information);
        }

        public void LogError(string message, Exception exception)
        {
            Write($"{message}{Environment.NewLine}{exception}", EventLogEntryType.Error);
        }

        private static void Write(string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(Source, message, type);
            }
            catch (Exception)
            {
                // swallow the logging
            }
        }
    }
}
