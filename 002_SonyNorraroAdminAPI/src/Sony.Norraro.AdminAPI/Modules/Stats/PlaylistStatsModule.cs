/*
 * Serves two GET routes that export day-by-day combined subscriber counts for a set of Spotify
 * playlists as Excel downloads. One route gathers every playlist owned by the Spotify users of a
 * Buzz company. The other takes a comma-separated playlistId query that may mix numeric editorial
 * playlist ids with raw Spotify playlist ids. Both routes read the date range with ParseDates and
 * turn the playlists into SpotifyLink values. They then fill a per-day map through
 * GetStatsForAllDaysAsync and hand it to ExcelUtility with a generated file name.
 */
using AutoMapper;
using Sony.Norraro.AdminAPI.Utility;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Playlists.Spotify;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using Sony.Norraro.Applications;

namespace Sony.Norraro.AdminAPI.Modules.Stats
{
    /// <summary>
    /// A module for exporting playlist subscription trends as Excel files.
    /// </summary>
    public class PlaylistStatsModule : BaseModule
    {
        /// <summary>
        /// Set once in the constructor and used by the route handlers and by
        /// GetStatsForAllDaysAsync.
        /// </summary>
        private readonly EditorialPlaylistStatsManager _editorialPlaylistStatsManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        public PlaylistStatsModule(EditorialPlaylistManager editorialPlaylistManager, BuzzManager buzzManager, EditorialPlaylistStatsManager editorialPlaylistStatsManager, ApplicationInstanceManager applicationInstanceManager, SpotifyPlaylistManager spotifyPlaylistManager) : base(applicationInstanceManager)
        {
            _editorialPlaylistStatsManager = editorialPlaylistStatsManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;

            Get["GetBuzzPlaylistForCompanyExcel", "/trends/{countryCode}/buzz/companies/{buzzCompany}/playlists/trend/excel", true] =
                async (parameters, cx) =>
                {
                    string buzzCompany = (string)parameters.buzzCompany;
                    // Matching is done on each user's mapped CompanyId, ignoring case.
                    List<BuzzImportUser> buzzImportUsers = GetBuzzImportUserByCompanyId(buzzManager, CurrentApplication, buzzCompany);

                    ParseDates(out DateTime startDate, out DateTime? endDate);

                    // Distinct stops the same user's playlists from being requested twice when
                    // several import users share one Spotify account.
                    List<string> usernames = buzzImportUsers.Select(p => p.SpotifyUserName).Distinct().ToList();

                    List<SpotifyPlaylist> playlists = _spotifyPlaylistManager.GetPlaylistsForUsers(usernames);

                    List<SpotifyLink> playlistLinks = playlists.Select(p => new SpotifyLink(p.PlaylistUri, false)).ToList();

                    Dictionary<DateTime, uint?> stats = await GetStatsForAllDaysAsync(playlistLinks, startDate, endDate);

                    string fileName = "Buzz-trend-company-" + buzzCompany + "-" + ExcelUtility.GetFilenameDatePart() + ".xlsx";

                    return ExcelUtility.BuildExcelResponse(stats, fileName);
                };

            Get["GetSelectedPlaylistsTrendExcel", "/playlists/trend/excel", true] =
                async (parameters, cx) =>
                {
                    // For example, "12,abc" gives "12" and "abc". "12" parses as an int, so it is
                    // looked up as an editorial playlist and replaced by its Spotify id. "abc" is
                    // kept as it is.
                    List<string> playlistIds = ((string)Request.Query.playlistId).Split(',').ToList();

                    // This starts as the first raw entry, and the loop overwrites it for each
                    // numeric id. For a single-entry request it therefore holds the Spotify id
                    // that the file-name lookup below uses.
                    string playlistId = playlistIds.First();

                    List<string> parsedPlaylistIds = new List<string>();

                    ParseDates(out DateTime startDate, out DateTime? endDate);

                    foreach (string id in playlistIds)
                    {
                        int playlistIdInt;
                        bool canParse = Int32.TryParse(id, out playlistIdInt);
                        if (canParse)
                        {
                            Contracts.Entities.EditorialPlaylist editorialPlaylist = await editorialPlaylistManager.GetEditorialPlaylistAsync(playlistIdInt);
                            string playlistIdString = editorialPlaylist.SpotifyLinkUri;
                            //System.Text.RegularExpressions.Regex for getting the data after the last colon.
                            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^:]+$");
                            // For example, "spotify:playlist:XYZ" becomes "XYZ".
                            playlistId = reg.Match(playlistIdString).ToString();
                            parsedPlaylistIds.Add(playlistId);
                        }
                        else
                        {
                            parsedPlaylistIds.Add(id);                            
                        }
                    }


                    // Every id, resolved or raw, is rebuilt into a "spotify:playlist:" URI.
                    List<SpotifyLink> playlistLinks = parsedPlaylistIds.Select(p => new SpotifyLink("spotify:playlist:" + p, false)).ToList();

                    Dictionary<DateTime, uint?> stats = await GetStatsForAllDaysAsync(playlistLinks, startDate, endDate);

                    string fileName = "Playlists-" + ExcelUtility.GetFilenameDatePart() + ".xlsx";

                    // Only a request with one entry gets the playlist's name in the file name; any
                    // other request keeps the generic name.
                    if(playlistIds.Count() == 1)
                    {
                        SpotifyPlaylist playlist = _spotifyPlaylistManager.GetPlaylistById(playlistId);
                        fileName = "Playlist-" + playlist.Name + "-" + ExcelUtility.GetFilenameDatePart() + ".xlsx";
                    }

                    return ExcelUtility.BuildExcelResponse(stats, fileName);
                };
        }

        private async Task<Dictionary<DateTime, uint?>> GetStatsForAllDaysAsync(List<SpotifyLink> playlistLinks, DateTime startDate, DateTime? endDate)
        {
            // A null end date means today, but only for filling days here; the nullable endDate
            // itself is still what is passed to the stats manager.
            DateTime tempEndDate = endDate ?? DateTime.Today.Date;

            Dictionary<DateTime, uint> realStatistics = await _editorialPlaylistStatsManager.GetCombinedEditorialPlaylistSubscriptionStatisticAsync(playlistLinks, startDate, endDate);
            var stats = new Dictionary<DateTime, uint?>();

            // When no statistics come back, an empty dictionary is returned.
            if (realStatistics.Any())
            {
                // The range starts at the earliest day that has data, so days before it are
                // dropped, while later gaps become null. For example, with data on Jan 3 and Jan 5
                // and an end of Jan 6, the result is Jan 3: value, Jan 4: null, Jan 5: value, Jan
                // 6: null.
                startDate = realStatistics.Keys.Min();
                for (DateTime date = startDate; date.Date <= tempEndDate.Date; date = date.AddDays(1))
                {
                    if (realStatistics.ContainsKey(date.Date))
                        stats[date.Date] = realStatistics[date.Date];
                    else
                        stats[date.Date] = null;
                }
            }

            return stats;
        }

        private List<BuzzImportUser> GetBuzzImportUserByCompanyId(BuzzManager buzzManager, Sony.Norraro.Contracts.Entities.Application app, string companyId)
        {
            var buzzImportUsers = buzzManager.GetBuzzImportUsers(app);
            // Each user is mapped with AutoMapper to the view model to read CompanyId. The
            // comparison uses current-culture rules and ignores case.
            return buzzImportUsers.Where(b => Mapper.Map<BuzzImportUserViewModel>(b).CompanyId.Equals(companyId, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        private void ParseDates(out DateTime startDate, out DateTime? endDate)
        {
            // A missing or unparsable startDate falls back to Jan 1, 2012.
            if (!DateTime.TryParse((string)Request.Query.startDate, out startDate))
                startDate = new DateTime(2012, 1, 1);

            // A missing or unparsable endDate becomes null, which GetStatsForAllDaysAsync treats
            // as today.
            if (DateTime.TryParse((string)Request.Query.endDate, out DateTime endDateValue))
            {
                endDate = endDateValue;
            }
            else
            {
                endDate = null;
            }
        }
    }
    
}
