// Stands in for Elmah.ErrorLog of ELMAH: the base of error stores, with the application's default store.
using System;
using System.Collections.Generic;
using System.Web;

namespace Elmah
{
    public abstract class ErrorLog
    {
        private static readonly object _defaultLock = new object();
        private static ErrorLog _default;

        public string ApplicationName { get; set; }

        public abstract string Log(Error error);

        // The default store is the elmah_error table on connection string "dbErrorLogging", one per AppDomain.
        public static ErrorLog GetDefault(HttpContext context)
        {
            lock (_defaultLock)
            {
                if (_default == null)
                {
                    _default = new MySqlErrorLog(new Dictionary<string, string>
                    {
                        { "connectionStringName", "dbErrorLogging" },
                        { "applicationName", AppDomain.CurrentDomain.FriendlyName }
                    });
                }

                return _default;
            }
        }
    }
}
