/*
 * Logging contract: an information message, or an error message with its exception.
 */
using System;

namespace Sony.Norraro.Utility.Logging
{
    public interface ILogger
    {
        void LogInformation(string message);

        void LogError(string message, Exception exception);
    }
}
