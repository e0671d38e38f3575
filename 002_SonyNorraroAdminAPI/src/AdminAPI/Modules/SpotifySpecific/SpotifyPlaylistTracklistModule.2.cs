/*
 * Answers Nancy requests that summarise the playlists containing a comma-separated list of track
 * ids, optionally for a given date. Each handler runs in two stages. First it fetches the
 * summaries keyed by track id alongside a mapping whose values are ISRCs. Then, only if at least
 * one ISRC came back, it fetches ISRC-keyed summaries and buzz categories.
 * BuildTrackPlaylistSummaryViewModels merges everything into one view model per requested id.
 */
using MoreLinq;
using Nancy;
using Nancy.Metadata.Swagger.Specification.Builders;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Contracts.Entities.Tracks;
using Sony.Norraro.MusicMatch;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.Search;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Constants;
using Sony.Norraro.Utility.Converters;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public partial class SpotifyPlaylistTracklistModule : BaseModule
    {
        private async Task<dynamic> GetTrackPlaylistSummariesAsync(dynamic parameters, CancellationToken cx)
        {
            // Splitting "a,b" gives ["a","b"]; parts are not trimmed, so "a, b" keeps the leading
            // space. The null check only catches a null cast result, since splitting an empty
            // string still yields one empty entry.
            string trackIdsValue = (string)Request.Query.trackId;
            List<string> trackIds = trackIdsValue?.Split(',').ToList();
            if (trackIds == null || !trackIds.Any())
            {
                return HttpStatusCode.BadRequest;
            }

            IEnumerable<TrackPlaylistSummary> trackIdSummary = Enumerable.Empty<TrackPlaylistSummary>();
            Dictionary<string, string> isrcsMapping = new Dictionary<string, string>();
            IEnumerable<TrackPlaylistSummary> trackIdSummaryIsrc = Enumerable.Empty<TrackPlaylistSummary>();
            IEnumerable<BuzzCategory> buzzCategories = Enumerable.Empty<BuzzCategory>();

            // The two lookups run in parallel and each writes its own captured local, so no local
            // is written by both tasks.
            var tasks = new List<Task>
            {
                Task.Run(async () => { trackIdSummary = await GetTrackIdSummaryAsync(trackIds); }),
                Task.Run(async () => { isrcsMapping = await GetIsrcsMappingAsync(trackIds); })
            };
            // Every captured local is read only after this wait, so it must finish before the ISRC
            // list is built.
            await tasks.EnsureAllSuccessAsync(TaskScheduler.FromCurrentSynchronizationContext());

            string[] isrcs = isrcsMapping.Select(p => p.Value).ToArray();
            // With no ISRCs the track-id summaries already fetched are dropped, and each requested
            // id comes back with only TrackId set. This keeps one entry per id in the response.
            if (!isrcs.Any())
            {
                var emptySummaries = trackIds.Select(trackId => new TrackPlaylistSummaryViewModel { TrackId = trackId }).ToList();
                return Response.AsJson(emptySummaries, HttpStatusCode.OK);
            }

            tasks.Clear();
            // The second round depends on the ISRCs from the first, which is why the two rounds
            // cannot be merged into one parallel batch.
            tasks.Add(Task.Run(async () => { trackIdSummaryIsrc = await GetTrackIdSummaryIsrcAsync(isrcs); }));
            tasks.Add(Task.Run(() => { buzzCategories = GetBuzzCategories(isrcs); }));
            await tasks.EnsureAllSuccessAsync(TaskScheduler.FromCurrentSynchronizationContext());

            // The order of arguments matters: the ISRC-keyed summaries come before the track-id
            // summaries.
            IEnumerable<TrackPlaylistSummaryViewModel> summaries = BuildTrackPlaylistSummaryViewModels(trackIds, isrcsMapping, trackIdSummaryIsrc, trackIdSummary, buzzCategories);
            return Response.AsJson(summaries, HttpStatusCode.OK);
        }

        private async Task<dynamic> GetDatedTrackIdSummariesAsync(dynamic parameters, CancellationToken cx)
        {
            string trackIdsValue = (string)Request.Query.trackId;
            List<string> trackIds = trackIdsValue?.Split(',').ToList();
            if (trackIds == null || !trackIds.Any())
            {
                return HttpStatusCode.BadRequest;
            }

            // The date from the query string is converted by ToDateTimeOrDefault and passed to the
            // track-id lookup.
            var date = Maybe.ToDateTimeOrDefault((string)Request.Query.date);
            IEnumerable<TrackPlaylistSummary> trackIdSummary = Enumerable.Empty<TrackPlaylistSummary>();
            Dictionary<string, string> isrcsMapping = new Dictionary<string, string>();
            IEnumerable<TrackPlaylistSummary> trackIdSummaryIsrc = Enumerable.Empty<TrackPlaylistSummary>();
            IEnumerable<BuzzCategory> buzzCategories = Enumerable.Empty<BuzzCategory>();

            var tasks = new List<Task>
            {
                Task.Run(async () => { trackIdSummary = await GetTrackIdSummaryAsync(trackIds, date); }),
                Task.Run(async () => { isrcsMapping = await GetIsrcsMappingAsync(trackIds); })
            };
            await tasks.EnsureAllSuccessAsync(TaskScheduler.FromCurrentSynchronizationContext());

            // Only the ISRC count is checked here, because this handler makes no second ISRC-keyed
            // request.
            IEnumerable<string> isrcs = isrcsMapping.Select(p => p.Value).ToArray();
            if (!isrcs.Any())
            {
                var emptySummaries = trackIds.Select(trackId => new TrackPlaylistSummaryViewModel { TrackId = trackId }).ToList();
                return Response.AsJson(emptySummaries, HttpStatusCode.OK);
            }

            // trackIdSummaryIsrc and buzzCategories still hold the empty sequences they were given
            // at declaration. The result is therefore built from the dated track-id summaries and
            // the mapping alone.
            IEnumerable<TrackPlaylistSummaryViewModel> summaries = BuildTrackPlaylistSummaryViewModels(trackIds, isrcsMapping, trackIdSummaryIsrc, trackIdSummary, buzzCategories);
            return Response.AsJson(summaries, HttpStatusCode.OK);
        }

        private async Task<dynamic> GetDatedTrackPlaylistSummariesAsync(dynamic parameters, CancellationToken cx)
        {
            string trackIdsValue = (string)Request.Query.trackId;
            List<string> trackIds = trackIdsValue?.Split(',').ToList();
            if (trackIds == null || !trackIds.Any())
            {
                return HttpStatusCode.BadRequest;
            }

            // The same parsed date is passed to both the track-id and the ISRC-keyed summary
            // lookups, so both rounds refer to the same day.
            var date = Maybe.ToDateTimeOrDefault((string)Request.Query.date);
            IEnumerable<TrackPlaylistSummary> trackIdSummary = Enumerable.Empty<TrackPlaylistSummary>();
            Dictionary<string, string> isrcsMapping = new Dictionary<string, string>();
            IEnumerable<TrackPlaylistSummary> trackIdSummaryIsrc = Enumerable.Empty<TrackPlaylistSummary>();
            IEnumerable<BuzzCategory> buzzCategories = Enumerable.Empty<BuzzCategory>();

            var tasks = new List<Task>
            {
                Task.Run(async () => { trackIdSummary = await GetTrackIdSummaryAsync(trackIds, date); }),
                Task.Run(async () => { isrcsMapping = await GetIsrcsMappingAsync(trackIds); })
            };
            await tasks.EnsureAllSuccessAsync(TaskScheduler.FromCurrentSynchronizationContext());

            string[] isrcs = isrcsMapping.Select(p => p.Value).ToArray();
            if (!isrcs.Any())
            {
                // This is the same fallback as in the undated handler, but built as an array; both
                // serialise to a JSON list of ids.
                var emptySummaries = trackIds.Select(trackId => new TrackPlaylistSummaryViewModel { TrackId = trackId }).ToArray();
                return Response.AsJson(emptySummaries, HttpStatusCode.OK);
            }

            tasks.Clear();
            tasks.Add(Task.Run(async () => { trackIdSummaryIsrc = await GetTrackIdSummaryIsrcAsync(isrcs, date); }));
            // The buzz categories take no date, so they match what the undated handler returns for
            // the same ISRCs.
            tasks.Add(Task.Run(() => { buzzCategories = GetBuzzCategories(isrcs); }));
            await tasks.EnsureAllSuccessAsync(TaskScheduler.FromCurrentSynchronizationContext());

            // This is the only handler here where every input to the merge comes from a dated
            // lookup or the mapping, apart from the undated buzz categories.
            IEnumerable<TrackPlaylistSummaryViewModel> summaries = BuildTrackPlaylistSummaryViewModels(trackIds, isrcsMapping, trackIdSummaryIsrc, trackIdSummary, buzzCategories);
            return Response.AsJson(summaries, HttpStatusCode.OK);
        }
    }
}
