/*
 * Sends exceptions and messages to ELMAH: inside an HTTP request they are raised through the
 * current context's error signal, otherwise they are written straight to an error log tagged with
 * the stored application name, or "Application" when none is set. One shared instance holds that
 * name, and any failure while logging is swallowed.
 */
using System;
using System.Collections.Generic;
using Elmah;
using System.Web;

namespace Sony.Norraro.ErrorLogging
{
    public class ErrorLoggingManager
    {
        /// <summary>
        /// Created once; a CurrentApplicationName set here applies to every caller.
        /// </summary>
        private static readonly ErrorLoggingManager _instance = new ErrorLoggingManager();

        public static ErrorLoggingManager Instance
        {
            get { return _instance; }
        }

        public string CurrentApplicationName { get; set; }

        public void LogError(Exception ex)
        {
            try
            {
                // Outside a request there is no context for ErrorSignal, so the log is written
                // directly.
                if (HttpContext.Current != null)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                }
                else
                {
                    // Error log read from the "dbErrorLogging" connection string.
                    var log = new MySqlErrorLog(new Dictionary<string, string>()
                    {
                        { "connectionStringName", "dbErrorLogging" },
                        { "applicationName", CurrentApplicationName ?? "Application" },
                    });

                    log.Log(new Error(ex));
                }
            }
            catch (Exception)
            {
                // swallow the logging
            }
        }

        public void LogError(string errorMessage)
        {
            try
            {
                // The exception is never thrown, so it carries no stack trace.
                var ex = new Exception(errorMessage);

                if (HttpContext.Current != null)
                {
                    ErrorSignal.FromCurrentContext().Raise(ex);
                }
                else
                {
                    var log = Elmah.ErrorLog.GetDefault(null);
                    // Set on each call, so a changed CurrentApplicationName takes effect.
                    log.ApplicationName = CurrentApplicationName ?? "Application";
                    log.Log(new Error(ex));
                }
            }
            catch (Exception)
            {
                // swallow the logging
            }
        }

    }
}
