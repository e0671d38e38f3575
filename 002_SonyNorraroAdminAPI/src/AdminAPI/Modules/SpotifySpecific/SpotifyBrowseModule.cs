/*
 * Serves Spotify browse data over Nancy GET routes for the caller's application region: the
 * available dates, category stats, a single category's top list, one playlist's placings across
 * markets, and an Excel export. Every route that reads the region first checks CurrentApplication
 * and answers 400 Bad Request when it is null. Each `{date}` segment goes through
 * DetermineBrowseDateToUseAsync, which turns "latest" into the newest stored date and parses
 * anything else. Most data comes from SpotifyBrowseManager. The global export instead streams a
 * prebuilt workbook from storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Nancy;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AdminAPI.ViewModels.Spotify.Browse;
using Sony.Norraro.Bootstrap;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core.SpotifyBrowse;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Spotify;
using SpreadsheetLight;
using SpreadsheetLight.Charts;
using SpreadsheetLight.Drawing;
using Sony.Norraro.Utility;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public class SpotifyBrowseModule : BaseModule
    {
        /// <summary>
        /// Set before any route is registered, so the date helper can use it. The route lambdas
        /// capture the constructor parameter, which is the same instance.
        /// </summary>
        private readonly SpotifyBrowseManager _spotifyBrowseManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;

        public SpotifyBrowseModule(IApplicationInstanceManager applicationInstanceManager, 
            SpotifyBrowseManager spotifyBrowseManager, EditorialPlaylistManager editorialPlaylistManager, 
            StorageFactory storageFactory, SpotifyPlaylistManager spotifyPlaylistManager) 
            : base(applicationInstanceManager)
        {
            _spotifyBrowseManager = spotifyBrowseManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;

            // Each date is returned as zero-padded year-month-day text with the time dropped, so
            // day 5 of month 3 ends in "-03-05".
            Get["GetSpotifyBrowseDates", "/{countryCode}/SpotifyBrowse/dates", true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                string region = CurrentApplication.SpotifyRegionCode;
                List<DateTime> dates = await spotifyBrowseManager.GetSpotifyBrowseDatesAsync(region);


                return
                    Response.AsJson(
                        dates.Select(d => $"{d.Year}-{d.Month:D2}-{d.Day:D2}"));
            };

            Get["GetSpotifyBrowseUtcDates", "/{countryCode}/SpotifyBrowse/utcdates", true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                string region = CurrentApplication.SpotifyRegionCode;
                Dictionary<DateTime, DateTime> dates = await spotifyBrowseManager.GetSpotifyBrowseUtcDatesAsync(region);
                // The keys use the same year-month-day format as the dates route, and the values
                // keep the full UTC date-time. Two source keys on the same calendar day would
                // collide, and ToDictionary would throw an ArgumentException.
                Dictionary<string, DateTime> datesViewModel = dates.ToDictionary(d => $"{d.Key.Year}-{d.Key.Month:D2}-{d.Key.Day:D2}", 
                    d => d.Value);

                return Response.AsJson(datesViewModel);
            };

            Get["GetSpotifyBrowseCategoryStats", "/{countryCode}/SpotifyBrowse/{date}/categorystats", true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                // The cast is needed because `parameters` is dynamic. A "latest" segment resolves
                // against this application's region.
                DateTime browseDate = await DetermineBrowseDateToUseAsync((string)parameters.date);
                SpotifyBrowseCategoryOverallStats browseData = await spotifyBrowseManager.GetSpotifyBrowseCategoryStatsAsync(browseDate, CurrentApplication);
                return Response.AsJson(browseData);
            };

            Get["GetSpotifyBrowseCategory", "/{countryCode}/SpotifyBrowse/{date}/categorystats/{category}", true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                DateTime browseDate = await DetermineBrowseDateToUseAsync((string)parameters.date);
                string category = parameters.category;
                SpotifyBrowseTopList browseData = await spotifyBrowseManager.GetSpotifyBrowseCategoryTopListAsync(CurrentApplication, category, browseDate);
                return Response.AsJson(browseData);
            };

            // This route has no country segment and no CurrentApplication check. With no
            // application, "latest" is resolved with a null region.
            Get["GetSpotifyBrowsePlaylist", "/SpotifyBrowse/{date}/playlists", true] = async (parameters, cancellationToken) =>
            {
                DateTime browseDate = await DetermineBrowseDateToUseAsync((string)parameters.date);
                string playlistId = Request.GetRequiredPlaylistId();

                // Only one playlist id is sent, but the manager returns stat items for every
                // market and category where that playlist appears.
                List<SpotifyBrowseCategoryStatItem> browseData = await spotifyBrowseManager.GetSpotifyBrowsePlaylistsSummaryAsync(browseDate, new List<string>(){playlistId});
                // Builds one summary per market, each listing that market's categories with the
                // playlist's current and peak position.
                IEnumerable<SpotifyBrowsePlaylistSummary> viewModel = browseData.GroupBy(b => b.Market)
                    .Select(b => new SpotifyBrowsePlaylistSummary
                    {
                        Region = b.Key,
                        Categories = b.Select(bi => new SpotifyBrowsePlaylistCategorySummary
                        {
                            CategoryId = bi.CategoryId,
                            CategoryName = bi.CategoryName,
                            Position = bi.Position,
                            PeakPosition = bi.PeakPosition
                        }).ToList()
                    });                
                return Response.AsJson(viewModel);
            };            

            Get["GetSpotifyBrowseExport", "/{countryCode}/SpotifyBrowse/{date}/categorystats/export/", true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                string market = CurrentApplication.SpotifyRegionCode;
                // The export is global only when the `Global` query value equals "true", ignoring
                // case. Any other value keeps the application's region.
                if (!string.IsNullOrWhiteSpace(Request.Query.Global) && ((string)Request.Query.Global).Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    market = null;
                }

                DateTime browseDate = await DetermineBrowseDateToUseAsync((string)parameters.date);
                // A null market selects the global export.
                if (market == null)
                {
                    // The global workbook is not built here. It is read from storage under the
                    // manager's file name and bucket, so it must already exist for that date.
                    string exportFileName = _spotifyBrowseManager.GetSpotifyBrowseExportFileName(browseDate);
                    System.IO.Stream fileStream = storageFactory.GetObject(exportFileName, _spotifyBrowseManager.SpotifyBrowseS3BucketName);
                    return ExcelUtility.BuildExcelResponse(fileStream, exportFileName);
                }
                else
                {
                    // A regional export is built in memory from the market's top-list items for
                    // the chosen date.
                    List<SpotifyBrowseTopListItem> browseData = await _spotifyBrowseManager.GetSpotifyBrowseForExportAsync(market, browseDate);
                    // For market "SE" this gives "SpotifyBrowse-" followed by the date part, then
                    // "-SE.xlsx".
                    string playlistBrowseFileName = "SpotifyBrowse-" + ExcelUtility.GetFilenameDatePart() + "-" + market + ".xlsx";
                    return ExcelUtility.BuildExcelResponse(ExcelFileUtility.GetExcelStream(browseData, browseDate),
                        playlistBrowseFileName);
                }
            };
        }

        /// <summary>
        /// Resolves the `{date}` route segment. "latest" (any case) becomes the maximum date the
        /// manager reports for the region. Any other text is parsed with DateTime.TryParse, which
        /// follows the current culture.
        /// </summary>
        private async Task<DateTime> DetermineBrowseDateToUseAsync(string date)
        {
            DateTime browseDate;
            if (date.Equals("latest", StringComparison.CurrentCultureIgnoreCase))
            {
                string region = CurrentApplication?.SpotifyRegionCode;
                List<DateTime> dates = await _spotifyBrowseManager.GetSpotifyBrowseDatesAsync(region);
                // Max() throws InvalidOperationException when the region has no browse dates.
                browseDate = dates.Max();
            }
            else
            {
                if (!DateTime.TryParse(date, out browseDate))
                {
                    // An unparseable date is not turned into a 400 here. The exception propagates
                    // out of the calling route.
                    throw new Exception("Invalid date specified in url");
                }
            }
            return browseDate;
        }

    }
}
