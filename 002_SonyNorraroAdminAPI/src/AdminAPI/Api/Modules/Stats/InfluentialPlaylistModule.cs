/*
 * Exposes HTTP routes over influential playlist data and passes all storage and lookup to the
 * injected manager. An upload route imports the raw request body under a year and month taken from
 * the query string. Read routes return, as JSON, the list of markets, the dates held for one
 * market, and a market chart with stats for either its latest date or a given year and month.
 */
using System.Linq;
using Nancy;
using Sony.Norraro.Applications;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Core.InfluentialPlaylists;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    public class InfluentialPlaylistModule : BaseModule
    {
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly InfluentialPlaylistsManager _influentialPlaylistsManager;

        public InfluentialPlaylistModule(ApplicationInstanceManager applicationInstanceManager, 
            SpotifyWebApi spotifyWebApi, InfluentialPlaylistsManager influentialPlaylistsManager) : base(applicationInstanceManager)
        {
            _spotifyWebApi = spotifyWebApi;
            _influentialPlaylistsManager = influentialPlaylistsManager;
            // The manager is given the raw request body, not an entry from Request.Files. A
            // missing year or month query value returns 400 before any import. 202 Accepted is
            // sent only after ImportPlaylistFile returns.
            Put["UploadInfluentialPlaylists", "/InfluentialPlaylists/UploadFile/"] = parameters =>
            {
                var file = Request.Files.FirstOrDefault();
                var body = Request.Body;
                if (body == null || Request.Query.year == null || Request.Query.month == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                int year = (int) Request.Query.year;
                int month = (int) Request.Query.month;

                _influentialPlaylistsManager.ImportPlaylistFile(
                    body, year, month);
                
                return HttpStatusCode.Accepted;
            };

            // The literal Markets segment outranks the {market} capture in Nancy's route matching,
            // so /InfluentialPlaylists/Markets/ is handled here rather than read as a market name.
            Get["GetInfluentialPlaylistMarkets", "/InfluentialPlaylists/Markets/"] = parameters =>
            {
                var markets = _influentialPlaylistsManager.GetMarkets();
                return Response.AsJson(markets);
            };

            Get["GetInfluentialPlaylistDates", "/InfluentialPlaylists/{market}/Dates/"] = parameters =>
            {
                string market = parameters.market;
                var marketDates = _influentialPlaylistsManager.GetMarketDates(market);

                return Response.AsJson(marketDates);
            };

            Get["GetInfluentialPlaylistCharts", "/InfluentialPlaylists/{market}/"] = parameters =>
            {
                string market = parameters.market;
                var marketDates = _influentialPlaylistsManager.GetMarketDates(market);
                // The last entry as ordered by GetMarketDates is taken as the latest; Last throws
                // if the market has no dates.
                var latestDate = marketDates.Last();
                
                var marketChart = _influentialPlaylistsManager.GetPlaylistChartWithStats(market,
                    latestDate);

                return Response.AsJson(marketChart);
            };

            Get["GetInfluentialPlaylistChartsForYear", "/InfluentialPlaylists/{market}/{year}/{month}/"] = parameters =>
            {
                string market = parameters.market;
                var year = (int) parameters.year;
                var month = (int) parameters.month;

                // The date key is built directly from the route segments with no range check, so a
                // month of 13 is passed on as is.
                var date = new TopPlaylistDate()
                {
                    Month = month,
                    Year = year
                };
                var marketChart = _influentialPlaylistsManager.GetPlaylistChartWithStats(market,
                    date);

                return Response.AsJson(marketChart);
            };
        }
    }
}
