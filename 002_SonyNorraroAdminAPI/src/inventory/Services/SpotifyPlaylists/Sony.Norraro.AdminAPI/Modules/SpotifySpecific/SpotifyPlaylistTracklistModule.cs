/*
 * Registers three asynchronous Nancy GET routes for Spotify playlist tracklists: a per-day KPI
 * grouping, the position history of one track across playlists, and a per-track summary of
 * playlist changes. Each route reads query parameters, calls the playlist manager or the historic
 * tracklist manager, and returns either JSON or a BadRequest status. The routes exist only after
 * SetupTrackListingRoutes has run. Both managers are reached through properties that wrap the
 * _spotifyPlaylistManager and _historicTrackListManager fields of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Nancy;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model.History;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

using Sony.Norraro.AdminAPI.Utility;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public partial class SpotifyPlaylistTracklistModule : BaseModule
    {
        SpotifyPlaylistHistoricTrackListManager historicTrackListManager => _historicTrackListManager;
        SpotifyPlaylistManager spotifyPlaylistManager => _spotifyPlaylistManager;

        /// <summary>
        /// Fills Nancy's Get route table; the true argument marks each handler as asynchronous, so
        /// it receives a cancellation token.
        /// </summary>
        void SetupTrackListingRoutes()
        {
            Get["/playlistTracklist/kpi/group/by-day/", true] = async (parameters, cx) =>
            {
                List<string> playlistIds = Request.GetRequiredPlaylistIds();
                string region = (string)Request.Query.region;

                List<PlaylistTrackListDistribution> response = await spotifyPlaylistManager.GetTrackListKpiAsync(playlistIds, region);
                return Response.AsJson(response);
            };

            Get["/playlistTracklist/history/by-playlistid", true] = async (parameters, cx) =>
            {
                var playlistIds = Request.GetRequiredPlaylistIds();

                string trackUri = (string)Request.Query.trackUri;
                string isrc = (string)Request.Query.isrc;

                // If startDate or endDate is missing or cannot be converted, the window falls back
                // to the 30 days before today through today.
                DateTime startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
                DateTime endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);

                // A trackUri wins over any isrc parameter. Its track ID is resolved to an ISRC,
                // and if the lookup has no entry for that ID, isrc becomes null and the request is
                // rejected just below.
                if (trackUri != null)
                {
                    var trackId = new SpotifyLink(trackUri, false).ExtractTrackID();
                    var result = await spotifyPlaylistManager.GetIsrcFromTrackIdAsync(new List<string>() { trackId });
                    isrc = result.GetValueOrDefault(trackId);
                }

                if (string.IsNullOrWhiteSpace(isrc))
                {
                    return HttpStatusCode.BadRequest;
                }

                var playlistHistoricTrackChange = await historicTrackListManager.GetHistoricTrackPositionChangeAsync(isrc, playlistIds, startDate, endDate);

                // Both positions are raised by one before they are returned, so a stored position
                // of 0 reaches the caller as 1.
                foreach (var historicPlaylistTrackChange in playlistHistoricTrackChange)
                {
                    historicPlaylistTrackChange.EndPosition += 1;
                    historicPlaylistTrackChange.StartPosition += 1;
                }

                return Response.AsJson(playlistHistoricTrackChange);
            };

            Get["/playlistTracklist/{playlistIds}", true] = async (_, ct) =>
            {
                // trackId holds comma-separated IDs; if the parameter is absent, the list is null
                // and the request gets a 400.
                List<string> trackIds = ((string)Request.Query.trackId)?.Split(',').ToList();

                if (trackIds == null || !trackIds.Any())
                {
                    return HttpStatusCode.BadRequest;
                }
                
                var startDate = ((string)Request.Query.startDate).ToDateTimeOrDefault();

                // ToDateTimeOrDefault yields a nullable date, so a startDate that is missing or
                // cannot be parsed ends in BadRequest.
                if (startDate == null)
                {
                    return HttpStatusCode.BadRequest;
                }
                
                var isrcsMapping = await spotifyPlaylistManager.GetIsrcFromTrackIdAsync(trackIds);

                var isrcs = isrcsMapping.Select(p => p.Value).ToArray();

                // When no track ID maps to an ISRC, history is not queried; each requested ID
                // comes back as a summary with only TrackId set.
                if (!isrcs.Any())
                {
                    var summaries = trackIds.Select(trackId => new TrackPlaylistSummaryViewModel()
                    {
                        TrackId = trackId
                    }).ToArray();

                    return Response.AsJson(summaries);
                }
                
                IEnumerable<HistoricTrackChange> historicPlaylistTrackChange = Enumerable.Empty<HistoricTrackChange>();
                Dictionary<string, int> totalPlaylistTrackChange = new Dictionary<string, int>();

                IEnumerable<Contracts.Entities.Buzz.BuzzCategory> buzzCategories = Enumerable.Empty<Contracts.Entities.Buzz.BuzzCategory>();

                // The three lookups run at the same time, and each assigns its own captured
                // variable. Those variables must only be read after the wait on taskList, or they
                // may still hold their empty defaults.
                var taskList = new List<Task>()
                {
                    Task.Run(async () =>
                    {
                        historicPlaylistTrackChange = await historicTrackListManager.GetHistoricPlaylistTrackChangeAsync(isrcs, startDate.Value);
                    }),
                    Task.Run(async () =>
                    {
                        totalPlaylistTrackChange = await historicTrackListManager.GetTotalPlaylistTrackChangeAsync(isrcs, startDate.Value);
                    }),
                    Task.Run(() =>
                    {
                        buzzCategories = _buzzAccountManager.GetBuzzCategories();
                    })
                };

                await taskList.EnsureAllSuccessAsync(TaskScheduler.Current);

                // Merges the ID-to-ISRC mapping with the history, totals and buzz categories into
                // one view model per requested track ID.
                var response = BuildTrackPlaylistChangeViewModels(trackIds, isrcsMapping, startDate.Value, historicPlaylistTrackChange, buzzCategories, totalPlaylistTrackChange);

                return Response.AsJson(response);
            };
        }
    }
}
