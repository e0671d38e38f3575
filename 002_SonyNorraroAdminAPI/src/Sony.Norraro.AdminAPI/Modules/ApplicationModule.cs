/*
 * Serves market records as a Nancy HTTP API under /Markets, with routes to list, fetch, add,
 * update and delete them. Reads and deletes go through ApplicationInstanceManager, while add and
 * update go through ApplicationsLogic.SaveApplication. Each entity returned is turned into an
 * ApplicationViewModel with AutoMapper's static Mapper and sent as JSON. The first indexer
 * argument of each route is its name, which is the key metadata modules use to describe it.
 */
using Sony.Norraro.AdminAPI.BusinessLogic;
using Sony.Norraro.Buzz;
using AutoMapper;
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Globalization;
using Sony.Norraro.ErrorLogging;


namespace Sony.Norraro.AdminAPI.Modules
{
    using System.Linq;
    using Applications;
    using System.Collections.Generic;
    using Norraro.Utility.Extensions;

    /// <summary>
    /// Every route is registered as a lambda inside the constructor, so the handlers capture the
    /// constructor parameters as well as the field.
    /// </summary>
    public class ApplicationModule : BaseModule
    {
        /// <summary>
        /// Holds the same instance as the constructor parameter; the handlers use the field and the
        /// parameter interchangeably.
        /// </summary>
        private readonly ApplicationInstanceManager _applicationInstanceManager;
        public ApplicationModule(ApplicationsLogic applicationsLogic,
                                 ApplicationInstanceManager applicationInstanceManager) : base(applicationInstanceManager, null)
        {
            _applicationInstanceManager = applicationInstanceManager;
            

            // Maps every application returned by the manager and answers 200, or an empty JSON
            // array when there are none.
            Get["GetMarkets", "/Markets"] = parameters =>
            {
                List<Contracts.Entities.Application> applications = applicationInstanceManager.GetApplications();
                List<ApplicationViewModel> applicationMap = applications.Select(Mapper.Map<ApplicationViewModel>).ToList();


                return Response.AsJson(applicationMap, HttpStatusCode.OK);
            };
            // The route segment is cast to int?, and a null id gives 400. The handler also binds
            // an ApplicationViewModel from the request and answers 400 if that yields null, before
            // looking anything up.
            Get["GetSingleMarket", "/Markets/{applicationId}"] = parameters =>
            {
                int? _applicationId = (int?)parameters.applicationId;

                if (_applicationId == null)
                    return HttpStatusCode.BadRequest;

                var applicationVM = this.Bind<ApplicationViewModel>();

                if (applicationVM == null)
                    return HttpStatusCode.BadRequest;

                // An id with no matching application gives 404 rather than an empty body.
                Contracts.Entities.Application application = _applicationInstanceManager.GetApplication(_applicationId.Value);

                if (application == null)
                    return HttpStatusCode.NotFound;

                ApplicationViewModel applicationMap = Mapper.Map<ApplicationViewModel>(application);

                return Response.AsJson(applicationMap, HttpStatusCode.OK);
            };

            // Adds a market from the bound request body and returns the saved entity mapped back
            // to the view model.
            Post["AddMarket", "/Markets/"] = parameters =>
            {
                ApplicationViewModel applicationRequest = this.Bind<ApplicationViewModel>();

                if (applicationRequest == null)
                    return HttpStatusCode.BadRequest;

                // Clearing Id means a client-supplied id in the body never reaches SaveApplication
                // on this route.
                applicationRequest.Id = null;

                Contracts.Entities.Application savedApplication = applicationsLogic.SaveApplication(applicationRequest);
                ApplicationViewModel appVM = Mapper.Map<ApplicationViewModel>(savedApplication);

                return Response.AsJson(appVM, HttpStatusCode.OK);
            };
            // Updates only an existing application: the lookup runs before saving, so an unknown
            // id gives 404 and nothing is saved.
            Put["UpdateMarket", "/Markets/{applicationId}"] = parameters =>
            {
                int? _applicationId = (int?)parameters.applicationId;

                if (_applicationId == null)
                    return HttpStatusCode.BadRequest;

                var applicationRequest = this.Bind<ApplicationViewModel>();

                if (applicationRequest == null)
                    return HttpStatusCode.BadRequest;

                Contracts.Entities.Application application = _applicationInstanceManager.GetApplication(_applicationId.Value);

                if (application == null)
                    return HttpStatusCode.NotFound;

                // The route id overrides any Id in the body; for example, PUT /Markets/7 with a
                // body Id of 3 saves with Id 7.
                applicationRequest.Id = _applicationId.Value;

                Contracts.Entities.Application savedApplication = applicationsLogic.SaveApplication(applicationRequest);
                ApplicationViewModel appVM = Mapper.Map<ApplicationViewModel>(savedApplication);

                return Response.AsJson(appVM, HttpStatusCode.OK);
            };

            Delete["DeleteMarket", "/Markets/{applicationId}"] = parameters =>
            {
                int? _applicationId = (int?)parameters.applicationId;

                if (_applicationId == null)
                    return HttpStatusCode.BadRequest;

                // The looked-up application, whatever the lookup returns, is passed straight to
                // DeleteApplication, and the route then answers 204 No Content.
                Contracts.Entities.Application application = _applicationInstanceManager.GetApplication(_applicationId.Value);

                applicationInstanceManager.DeleteApplication(application);

                return HttpStatusCode.NoContent;
            };
        }
    }

    /// <summary>
    /// Gives the JSON shape for both requests and responses on the market routes; Id is nullable so
    /// that an add request can carry no id.
    /// </summary>
    public class ApplicationViewModel
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string CultureInfo { get; set; }
        public string SpotifyRegionCode { get; set; }
        public bool Active { get; set; }
        public string GACountryName { get; set; }
        public bool WorkoutMarket { get; set; }
        public bool IncludeOtherPlaylists { get; set; }
        public string DefaultService { get; set; }
        public List<string> Services { get; set; }
    }
}
