/*
 * Registers a Nancy PUT route that takes an ad stats upload as the raw request body, with year and
 * month from the query string, and passes them to AdStatsManager for import.
 */
using System.Linq;
using Nancy;
using Sony.Norraro.Applications;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Core.AdStats;


namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    public class AdStatsModule : BaseModule
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly AdStatsManager _adStatsManager;

        public AdStatsModule(ApplicationInstanceManager applicationInstanceManager, SpotifyWebApi spotifyWebApi, AdStatsManager adStatsManager) : base(applicationInstanceManager, null)
        {
            _spotifyWebApi = spotifyWebApi;
            _adStatsManager = adStatsManager;

            Put["UploadAdStats", "/SpotifyAdStats/UploadFile/"] = parameters=>
            {
                var file = Request.Files.FirstOrDefault();
                var body = Request.Body;
                // Answers 400 before any import when the body or either query value is missing.
                if (body == null || Request.Query.year == null || Request.Query.month == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                var year = (int) Request.Query.year;
                var month = (int) Request.Query.month;

                // The import runs before the response is built, so 202 Accepted is sent only after
                // ImportAdStatsFile returns without throwing.
                _adStatsManager.ImportAdStatsFile(body,year,month);

                return HttpStatusCode.Accepted;
            };
        }
    }
}
