/*
 * Shared base for admin modules that requires authentication on every route. Before each handler
 * runs, it resolves an Application from an optional countryCode route parameter and stores it in
 * CurrentApplication for subclasses to read. A NullLogger is used when no logger is passed in.
 */
using Nancy;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Abstractions;
using Nancy.Security;
using Sony.Norraro.Utility.Logging;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class BaseModule : NancyModule
    {
        private Application _currentApplication;

        public BaseModule(IApplicationInstanceManager applicationInstanceManager,ILogger logger=null)
        {
            Logger = logger ?? new NullLogger();
            ModuleSecurity.RequiresAuthentication(this);
            Before.AddItemToEndOfPipeline(context =>
            {
                var countryCode = (string)context.Parameters.countryCode;
                if (string.IsNullOrWhiteSpace(countryCode)) return null;
                List<Application> applications = applicationInstanceManager.GetApplications();
                Application app;
                // "global" and "other" are reserved values, compared ignoring case, that pick the
                // global push and fallback applications. Any other value is matched against
                // SpotifyRegionCode, also ignoring case.
                if(countryCode.Equals("global", StringComparison.InvariantCultureIgnoreCase)) {
                    app = applicationInstanceManager.GetGlobalPushApplication();
                } else if(countryCode.Equals("other", StringComparison.InvariantCultureIgnoreCase)) {
                    app = applicationInstanceManager.GetFallbackApplication();
                } else {
                    app = applications.FirstOrDefault(a => a.SpotifyRegionCode.Equals(countryCode, StringComparison.InvariantCultureIgnoreCase));
                }

                // If nothing matched, a numeric value is tried as an application ID, so "12"
                // selects the application with ID 12 unless one has region code "12".
                if (app == null)
                {
                    int applicationId;
                    if (int.TryParse(countryCode, out applicationId))
                    {
                        app = applications.FirstOrDefault(a => a.ID == applicationId);
                    }
                }

                // This may still be null when nothing matched. Returning null lets the request
                // continue either way rather than rejecting it.
                _currentApplication = app;
                return null;
            });
        }

        protected Application CurrentApplication
        {
            get { return _currentApplication; }
        }


        public ILogger Logger { get; }
        protected string ExtractRequestData(Request request)
        {
            var requestData = "Not presented";
            if (request != null)
            {
                // Joins method, URL and protocol version with spaces; a null request yields "Not
                // presented".
                requestData = string.Format("{0} {1} {2}", request.Method, request.Url, request.ProtocolVersion);
            }
            return requestData;
        }
    }
}
