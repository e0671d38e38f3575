/*
 * Hands an exception to the ErrorLoggingManager singleton's LogError and adds no handling of its
 * own.
 */
using System;
using Sony.Norraro.ErrorLogging;

namespace Sony.Norraro.AdminAPI.Helpers
{
    public static class ErrorHandlerHelper
    {
        public static void LogErrorMessage(Exception exception)
        {
            ErrorLoggingManager.Instance.LogError(exception);
        }
    }
}
