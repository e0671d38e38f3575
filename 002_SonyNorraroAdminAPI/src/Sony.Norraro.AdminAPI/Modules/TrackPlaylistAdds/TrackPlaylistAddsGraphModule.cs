/*
 * Serves a JSON graph of how many playlists carried a track, and their follower totals, per date.
 * The handler reads the isrc and an optional date window from the query string, then asks the
 * historic track list manager for per-date summaries. It wraps them, sorted by date, in a graph
 * view model with a single series.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds
{
    public class TrackPlaylistAddsGraphModule : BaseModule
    {
        public TrackPlaylistAddsGraphModule(IApplicationInstanceManager applicationInstanceManager, SpotifyPlaylistHistoricTrackListManager spotifyPlaylistHistoricTrackListManager) : base(applicationInstanceManager)
        {
            // The trailing true registers the route as async, so the lambda receives a
            // cancellation token as cx and may await.
            Get["TrackPlaylistAddsGraph", "/TrackPlaylistAdds/Graph", true] = async (parameters, cx) =>
            {
                string isrc = Request.Query.isrc;
                // A missing, empty or blank isrc ends the request with 400 before any lookup.
                if (string.IsNullOrWhiteSpace(isrc)) return HttpStatusCode.BadRequest;
                // Without startDate the window opens 30 days before today, and without endDate it
                // closes today, so a query with only isrc covers the last 30 days.
                DateTime startDate = ((string)Request.Query.startDate).ToDateTimeOrFallback(DateTime.Today.AddDays(-30));
                DateTime endDate = ((string)Request.Query.endDate).ToDateTimeOrFallback(DateTime.Today);
                List<Playlists.Spotify.Model.History.TrackPlaylistDateSummary> result = 
                    await spotifyPlaylistHistoricTrackListManager.GetTrackPlaylistsOverTimeAsync(isrc, startDate, endDate);

                GraphViewModel<TrackPlaylistAddsSeriesViewModel> viewModel = new GraphViewModel<TrackPlaylistAddsSeriesViewModel>()
                {
                    Series = new List<TrackPlaylistAddsSeriesViewModel>()
                    {
                        new TrackPlaylistAddsSeriesViewModel()
                        {
                            // The summary's follower count is exposed as PlaylistSubscribers, and
                            // sorting here fixes the date order whatever order the manager
                            // returns.
                            Entries = result.Select(e => new TrackPlaylistAddsGraphEntry()
                            {
                                Date = e.Date,
                                PlaylistCount = e.PlaylistCount,
                                PlaylistSubscribers = e.PlaylistFollowers,
                                
                            }).OrderBy(e => e.Date).ToList()
                        }
                    }
                };

                return Response.AsJson(viewModel);
            };
        }
    }
}
