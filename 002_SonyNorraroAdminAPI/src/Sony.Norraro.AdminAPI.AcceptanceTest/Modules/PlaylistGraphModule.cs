/*
 * Serves the admin API's playlist graph data as Nancy GET routes, all registered in the
 * constructor. Each route reads buzzCategoryId, buzzId and optional startDate/endDate from the
 * query string. It then decides the playlist kind from buzzCategoryId through
 * GetBuzzCategoryFromRequest and fetches data from the injected managers for that kind. The
 * /playlistGraph routes pass what they fetch to view-model builders and always use the US market.
 * The /{countryCode} routes take the market from the path and mostly return the manager results
 * directly. The private helpers parse dates, compute stream-per-listener ratios and turn dated
 * totals into day-over-day changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Nancy;
using Nancy.Routing;
using Newtonsoft.Json.Linq;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.AdminSearch;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyBrowse;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Search;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule : BaseModule
    {
        /// <summary>
        /// Readonly and assigned once in the constructor; the route lambdas reach them through the
        /// module instance they close over.
        /// </summary>
        private readonly EditorialPlaylistStatsManager _editorialPlaylistStatsManager;
        private readonly SpotifyBrowseManager _spotifyBrowseManager;
        private readonly SpotifyAnalyticsManager _spotifyAnalyticsManager;
        private readonly SpotifyPlaylistManager _spotifyPlaylistManager;
        private readonly SpotifyPlaylistHistoricTrackListManager _historicTrackListManager;

        /// <summary>
        /// Nancy routes are registered here, so each Get[...] assignment binds a route name and
        /// path to a handler. The third indexer argument, true, marks the handler as asynchronous,
        /// which is why each lambda is async and receives a cancellation token as cx.
        /// </summary>
        public PlaylistGraphModule(
            IApplicationInstanceManager applicationInstanceManager,
            EditorialPlaylistStatsManager editorialPlaylistStatsManager,
            SpotifyBrowseManager spotifyBrowseManager,
            SpotifyAnalyticsManager spotifyAnalyticsManager,
            SpotifyPlaylistManager spotifyPlaylistManager,
            SpotifyPlaylistHistoricTrackListManager historicTrackListManager)
            : base(applicationInstanceManager)
        {
            _editorialPlaylistStatsManager = editorialPlaylistStatsManager;
            _spotifyBrowseManager = spotifyBrowseManager;
            _spotifyAnalyticsManager = spotifyAnalyticsManager;
            _spotifyPlaylistManager = spotifyPlaylistManager;
            _historicTrackListManager = historicTrackListManager;

            // Streams graph for the fixed US market; each of the three supported kinds fetches its
            // own source data and builder, and any other kind throws.
            Get["PlaylistStreamsGraph", "/playlistGraph/streams", true] = async (parameters, cx) =>
            {
                // buzzCategoryId does double duty. GetBuzzCategoryFromRequest reads it as the
                // playlist kind, and the same string is passed on as the browse category key or,
                // for NorraroExclusive, parsed as an integer playlist id.
                var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
                var buzzId = (string) Request.Query.buzzId;

                var countryCode = "US";
                // GetDate returns null for a missing or unparseable value, and that null is handed
                // to the builders unchanged.
                DateTime? startDate  = GetDate(Request.Query.startDate);
                DateTime? endDate    = GetDate(Request.Query.endDate);

                StreamsGraphViewModel viewModel;

                // The StaticBuzzCategory is cast to Buzz.Buzz by its numeric value, so these cases
                // match only while the two enums keep corresponding values. Any value without a
                // case reaches the default and throws ArgumentOutOfRangeException.
                switch ((Buzz.Buzz) GetBuzzCategoryFromRequest(Request))
                {
                    case Buzz.Buzz.SpotifyBrowse:
                        // The browse path fetches both the category and every browse playlist of
                        // the market, and the builder combines them over the date range.
                        var spotifyBrowseCategory = (await _spotifyBrowseManager.GetSpotifyBrowseCategoryAsync(buzzCategoryGuid));
                        var browsePlaylists = await _spotifyAnalyticsManager.RetrieveAllMarketBrowsePlaylistsAsync(countryCode);
                        viewModel = BuildSpotifyStreamsGraphViewModelFromCategory(spotifyBrowseCategory, browsePlaylists, startDate, endDate);
                        break;
                    case Buzz.Buzz.NorraroExclusive:
                        // int.Parse throws FormatException when buzzCategoryId is not an integer,
                        // so NorraroExclusive requests must carry a numeric id there.
                        var editorialPlaylist = await _editorialPlaylistStatsManager.GetEditorialPlaylistAsync(int.Parse(buzzCategoryGuid));
                        viewModel = await BuildSpotifyStreamsGraphViewModel(editorialPlaylist, startDate, endDate);
                        break;
                    case Buzz.Buzz.New:
                        // For New, the playlist is looked up by buzzId rather than by
                        // buzzCategoryId.
                        var spotifyPlaylist = await _spotifyPlaylistManager.RetrievePlaylistAsync(countryCode, buzzId);
                        viewModel = await BuildSpotifyStreamsGraphFromPlaylistViewModelAsync(spotifyPlaylist, startDate, endDate);
                        break;
                    default:
                       throw new ArgumentOutOfRangeException();
                }

                // Negotiate lets Nancy serialize the model in whatever format the request's Accept
                // header selects.
                return Negotiate
                    .WithModel(viewModel);
            };

            // Users graph for the US market. For SpotifyBrowse the metric query value selects
            // cumulative output, while the New builder takes only the playlist and the dates.
            Get["PlaylistUsersGraph", "/playlistGraph/users", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
                var buzzId = (string)Request.Query.buzzId;
                var countryCode = "US";
                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);
                var metric = (string)Request.Query.metric;

                StreamsGraphViewModel viewModel;

                switch ((Buzz.Buzz)GetBuzzCategoryFromRequest(Request))
                {
                    case Buzz.Buzz.SpotifyBrowse:
                        var spotifyBrowseCategory = await _spotifyBrowseManager.GetSpotifyBrowseCategoryAsync(buzzCategoryGuid);
                        var browsePlaylists = await _spotifyAnalyticsManager.RetrieveAllMarketBrowsePlaylistsAsync(countryCode);
                        // The comparison is an exact, case-sensitive string match, so "Cumulative"
                        // or a missing metric both pass false.
                        viewModel = BuildSpotifyUsersGraphViewModelFromCategory(spotifyBrowseCategory, browsePlaylists, startDate, endDate, metric == "cumulative");
                        break;
                    case Buzz.Buzz.NorraroExclusive:
                        viewModel = null;
                        break;
                    case Buzz.Buzz.New:
                        var spotifyPlaylist = await _spotifyPlaylistManager.RetrievePlaylistAsync(countryCode, buzzId);
                        viewModel = await BuildSpotifyUsersPlayListGraphViewModel(spotifyPlaylist, startDate, endDate);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                return Negotiate
                    .WithModel(viewModel);
            };

            // Streams-per-user graph, with one BuildSpotifyStreamsPerUsersGraphViewModel overload
            // for browse categories and an awaited overload for a single playlist.
            Get["PlaylistStreamsPerUsersGraph", "/playlistGraph/streamsPerUser", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
                var buzzId = (string)Request.Query.buzzId;
                var countryCode = "US";
                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);
                var metric = (string)Request.Query.metric;

                StreamsGraphViewModel viewModel;

                switch ((Buzz.Buzz)GetBuzzCategoryFromRequest(Request))
                {
                    case Buzz.Buzz.SpotifyBrowse:
                        var spotifyBrowseCategory = await _spotifyBrowseManager.GetSpotifyBrowseCategoryAsync(buzzCategoryGuid);
                        var browsePlaylists = await _spotifyAnalyticsManager.RetrieveAllMarketBrowsePlaylistsAsync(countryCode);
                        viewModel = BuildSpotifyStreamsPerUsersGraphViewModel(spotifyBrowseCategory, browsePlaylists, startDate, endDate);
                        break;
                    case Buzz.Buzz.New:
                        var spotifyPlaylist = await _spotifyPlaylistManager.RetrievePlaylistAsync(countryCode, buzzId);
                        viewModel = await BuildSpotifyStreamsPerUsersGraphViewModel(spotifyPlaylist, startDate, endDate);
                        break;
                    // NorraroExclusive shares the default branch, so this route throws
                    // ArgumentOutOfRangeException for it just as it does for unknown kinds.
                    case Buzz.Buzz.NorraroExclusive:
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return Negotiate
                    .WithModel(viewModel);
            };

            // Followers graph; only the SpotifyBrowse builder uses metric and the date range.
            Get["PlaylistFollowersGraph", "/playlistGraph/followers", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
                var buzzId = (string)Request.Query.buzzId;
                var countryCode = "US";
                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);
                var metric = (string)Request.Query.metric;

                StreamsGraphViewModel viewModel;

                switch ((Buzz.Buzz)GetBuzzCategoryFromRequest(Request))
                {
                    case Buzz.Buzz.SpotifyBrowse:
                        var spotifyBrowseCategory = await _spotifyBrowseManager.GetSpotifyBrowseCategoryAsync(buzzCategoryGuid);
                        var browsePlaylists = await _spotifyAnalyticsManager.RetrieveAllMarketBrowsePlaylistsAsync(countryCode);
                        viewModel = BuildSpotifyFollowersGraphViewModelFromCategory(spotifyBrowseCategory, browsePlaylists, startDate, endDate, metric == "cumulative");
                        break;
                    case Buzz.Buzz.NorraroExclusive:
                        var editorialPlaylist = await _editorialPlaylistStatsManager.GetEditorialPlaylistAsync(int.Parse(buzzCategoryGuid));
                        // The editorial and New followers builders receive only the playlist and
                        // no dates.
                        viewModel = BuildSpotifyFollowersGraphViewModel(editorialPlaylist);
                        break;
                    case Buzz.Buzz.New:
                        var spotifyPlaylist = await _spotifyPlaylistManager.RetrievePlaylistAsync(countryCode, buzzId);
                        viewModel = BuildSpotifyFollowersGraphFromSpotifyPlaylistViewModel(spotifyPlaylist);
                        break;
					default:
                        throw new ArgumentOutOfRangeException();
                }

                return Negotiate
                    .WithModel(viewModel);
            };

            // Browse-percentage graph for the US market; metric selects cumulative output for both
            // builders that are called.
            Get["PlaylistBrowseGraph", "/playlistGraph/browse", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
                var buzzId = (string)Request.Query.buzzId;
                var countryCode = "US";
                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);
                var metric = (string)Request.Query.metric;

                StreamsGraphViewModel viewModel;

                switch ((Buzz.Buzz)GetBuzzCategoryFromRequest(Request))
                {

                    case Buzz.Buzz.SpotifyBrowse:
                        var spotifyBrowseCategory = await _spotifyBrowseManager.GetSpotifyBrowseCategoryAsync(buzzCategoryGuid);
                        var browsePlaylists = await _spotifyAnalyticsManager.RetrieveAllMarketBrowsePlaylistsAsync(countryCode);
                        viewModel = BuildSpotifyBrowsePercentageGraphViewModelFromCategory(spotifyBrowseCategory, browsePlaylists, startDate, endDate, metric == "cumulative");
                        break;
                    case Buzz.Buzz.NorraroExclusive:
                        viewModel = null;
                        break;
                    case Buzz.Buzz.New:
                        var spotifyPlaylist = await _spotifyPlaylistManager.RetrievePlaylistAsync(countryCode, buzzId);
                        // The New playlist is converted to a JObject before it reaches the
                        // builder, while the other routes pass the typed playlist.
                        viewModel = BuildSpotifyBrowsePercentageGraphViewModelFromPlaylist(spotifyPlaylist.ToJObject(), startDate, endDate, metric == "cumulative");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return Negotiate
                    .WithModel(viewModel);
            };

            // Sony stream percentage for the US market, returned directly from the analytics
            // manager.
            Get["PlaylistSonyPercentage", "/playlistGraph/sonyPercentage", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string) Request.Query.buzzCategoryId;
                var buzzId = (string) Request.Query.buzzId;
                var countryCode = "US";

                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);

                // Only the NorraroSpotify kind, which is also the fallback when buzzCategoryId
                // does not convert, queries by category with buzzCategoryId; every other kind
                // queries the playlist by buzzId.
                return Negotiate
                    .WithModel(
                        GetBuzzCategoryFromRequest(Request) == StaticBuzzCategory.NorraroSpotify
                            ? await _spotifyAnalyticsManager.RetrieveSonyStreamPercentageForCategoryAsync(countryCode, buzzCategoryGuid, startDate, endDate)
                            : await _spotifyAnalyticsManager.RetrieveSonyStreamPercentageForPlaylist(countryCode, buzzId, startDate, endDate));
            };

            // Market-level stream totals, with the country taken from the route path instead of
            // the fixed US used above.
            Get["MarketStreamsGraph", "/{countryCode}/playlistGraph/marketStreams", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string) Request.Query.buzzCategoryId;
                var buzzId = (string) Request.Query.buzzId;
                var countryCode = (string) parameters.countryCode;

                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);

                return Negotiate
                    .WithModel(
                        GetBuzzCategoryFromRequest(Request) == StaticBuzzCategory.NorraroSpotify
                            ? await _spotifyAnalyticsManager.RetrieveSonyStreamsCountryTotalsForCategoryAsync(countryCode, buzzCategoryGuid)
                            : await _spotifyAnalyticsManager.RetrieveSonyStreamsCountryTotalsForPlaylist(countryCode, buzzId, startDate, endDate));
            };

            // Listener totals for one market; each kind produces the IEnumerable<GraphEntry<uint>>
            // in its own way.
            Get["MarketUsersGraph", "/{countryCode}/playlistGraph/marketUsers", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
                var buzzId = (string)Request.Query.buzzId;
                var countryCode = (string)parameters.countryCode;
                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);

                IEnumerable<GraphEntry<uint>> listenerTotals;

                switch ((Buzz.Buzz)GetBuzzCategoryFromRequest(Request))
                {
                    case Buzz.Buzz.SpotifyBrowse:
                        listenerTotals = await _spotifyAnalyticsManager.RetrieveSonyListenerCountryTotalsForCategoryAsync(countryCode, buzzCategoryGuid);
                        break;
                    case Buzz.Buzz.NorraroExclusive:
                        var editorialPlaylist = await _editorialPlaylistStatsManager.GetEditorialPlaylistAsync(int.Parse(buzzCategoryGuid));
                        // FirstOrDefault takes the first stat for the region in the order Stats
                        // holds them, which is not necessarily the newest. When none matches, an
                        // empty array is returned rather than null.
                        var matchingStats = editorialPlaylist.Stats.FirstOrDefault(s => s.Region == countryCode);
                        listenerTotals = matchingStats == null ? new GraphEntry<uint>[] { } : new[]
                        {
                            new GraphEntry<uint>
                            {
                                Date = matchingStats.Date,
                                Value = (uint)matchingStats.Subscribers
                            }
                        };
                        break;
                    case Buzz.Buzz.New:
                        listenerTotals = await _spotifyAnalyticsManager.RetrieveSonyListenerCountryTotalsForPlaylist(countryCode, buzzId, startDate, endDate);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return Negotiate
                    .WithModel(listenerTotals);
            };

            // Streams per listener for one market.
            Get["MarketStreamsPerUserGraph", "/{countryCode}/playlistGraph/marketStreamsPerUser", true] = async (parameters, cx) =>
            {
                var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
                var buzzId = (string)Request.Query.buzzId;
                var countryCode = (string)parameters.countryCode;
                
                DateTime? startDate = GetDate(Request.Query.startDate);
                DateTime? endDate = GetDate(Request.Query.endDate);
                
                // Only kinds that cast to SpotifyBrowse use the category summaries; anything else
                // queries the playlist by buzzId. Missing dates default to a window from
                // Constants.Time.OneMonth before DateTime.Now up to now, in local time. Rows with
                // zero streams or zero listeners are dropped before grouping, and each date's
                // group becomes one ratio through CalculateStreamsPerListener. Because of that
                // filter, the helper's zero-listener guard never triggers on this path.
                var result = (Buzz.Buzz)GetBuzzCategoryFromRequest(Request) == Buzz.Buzz.SpotifyBrowse
                    ? (await _spotifyAnalyticsManager.RetrieveSonyMarketsForBrowsePlaylistsAsync(
                            countryCode,
                            buzzCategoryGuid,
                            startDate: startDate ?? DateTime.Now.Add(-Constants.Time.OneMonth),
                            endDate: endDate ?? DateTime.Now)
                        )
                        .Where(m => m.LocalListStreams > 0 && m.LocalListListeners > 0)
                        .GroupBy(m => m.Date)
                        .Select(m => new GraphEntry<double>
                        {
                            Date = m.Key,
                            Value = CalculateStreamsPerListener(m)
                        })
                    : await _spotifyAnalyticsManager.RetrieveSonyStreamsPerListenerCountryTotalsForPlaylist(
                        countryCode,
                        buzzId,
                        startDate: startDate ?? DateTime.Now.Add(-Constants.Time.OneMonth),
                        endDate: endDate ?? DateTime.Now);

                return Negotiate
                    .WithModel(result);
            };

            // Follower totals for one market; for NorraroExclusive only the newest snapshot is
            // returned.
            Get["MarketFollowersGraph", "/{countryCode}/playlistGraph/marketFollowers", true] = async (parameters, cx) =>
           {
               var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
               var buzzId = (string)Request.Query.buzzId;
               var countryCode = (string)parameters.countryCode;

               DateTime? startDate = GetDate(Request.Query.startDate);
               DateTime? endDate = GetDate(Request.Query.endDate);

               IEnumerable<GraphEntry<uint>> listenerTotals;

               switch ((Buzz.Buzz)GetBuzzCategoryFromRequest(Request))
               {
                   case Buzz.Buzz.SpotifyBrowse:
                       listenerTotals = await _spotifyAnalyticsManager.RetrieveSonyFollowerCountryTotalsForCategoryAsync(countryCode, buzzCategoryGuid);
                       break;
                   case Buzz.Buzz.NorraroExclusive:
                       var editorialPlaylist = await _editorialPlaylistStatsManager.GetEditorialPlaylistAsync(int.Parse(buzzCategoryGuid));
                       // The stat must lie on the newest date found anywhere in Stats and also
                       // belong to the requested region. If the newest date has no row for this
                       // region, the result is empty even when older rows exist. On an empty Stats
                       // list the predicate never runs, so Max is never called on an empty
                       // sequence.
                       var stat = editorialPlaylist.Stats
                           .FirstOrDefault(e => e.Date == editorialPlaylist.Stats.Max(s => s.Date) && e.Region == countryCode);

                       listenerTotals = stat == null ? new GraphEntry<uint>[] { } : new[]
                       {
                            new GraphEntry<uint>
                            {
                                Date = stat.Date,
                                Value = (uint)stat.Subscribers
                            }
                        };
                       break;
                   case Buzz.Buzz.New:
                       listenerTotals = await _spotifyAnalyticsManager.RetrieveSonyFollowerCountryTotalsForPlaylist(countryCode, buzzId, startDate, endDate);
                       break;
                   default:
                       throw new ArgumentOutOfRangeException();
               }

               return Negotiate
                   .WithModel(listenerTotals);
           };

            // Norraro stream ratio for one market, using the same split as the percentage routes:
            // NorraroSpotify uses the category ratio without dates, and any other kind uses buzzId
            // with the date range.
            Get["MarketNorraroStreamsPercentage", "/{countryCode}/playlistGraph/marketNorraroStreamsPercentage", true] = async (parameters, cx) =>
           {
               var buzzCategoryGuid = (string)Request.Query.buzzCategoryId;
               var buzzId = (string)Request.Query.buzzId;
               var countryCode = (string)parameters.countryCode;

               DateTime? startDate = GetDate(Request.Query.startDate);
               DateTime? endDate = GetDate(Request.Query.endDate);

               return Negotiate
                   .WithModel(GetBuzzCategoryFromRequest(Request) == StaticBuzzCategory.NorraroSpotify ? await _spotifyAnalyticsManager.RetrieveNorraroStreamRatioForCategoryAsync(countryCode, buzzCategoryGuid) : await _spotifyAnalyticsManager.RetrieveNorraroStreamRatioForPlaylist(countryCode, buzzId, startDate, endDate));
           };
        }

        /// <summary>
        /// Converts buzzCategoryId to a StaticBuzzCategory. Whenever ToEnumOrDefault returns null
        /// for the string, the kind falls back to NorraroSpotify, and the routes then use that same
        /// string as the category key.
        /// </summary>
        private StaticBuzzCategory GetBuzzCategoryFromRequest(Request request)
        {
            return ((string)request.Query.buzzCategoryId).ToEnumOrDefault<StaticBuzzCategory>() ?? StaticBuzzCategory.NorraroSpotify;
        }

        /// <summary>
        /// Divides total streams by total listeners across the whole group instead of averaging
        /// per-row ratios, then rounds to two decimals using Math.Round's default to-even midpoint
        /// rule. For example, rows (300 streams, 100 listeners) and (150, 80) give 450 / 180 = 2.5.
        /// A group whose listeners sum to zero returns 0 instead of producing infinity or NaN from
        /// the double division.
        /// </summary>
        private double CalculateStreamsPerListener(IGrouping<DateTime, MarketPlaylistCategoryStreamSummary> marketPlaylistCategoryStreamSummaries)
        {
            if (marketPlaylistCategoryStreamSummaries.Sum(t => t.LocalListListeners) == 0)
                return 0;

            return Math.Round(marketPlaylistCategoryStreamSummaries.Sum(t => t.LocalListStreams) /
                              (double)marketPlaylistCategoryStreamSummaries.Sum(t => t.LocalListListeners), 2);
        }

        /// <summary>
        /// Queries the browse manager once per region in sequence, awaiting each call before the
        /// next, and appends the results in region order. A category returned for several regions
        /// appears once per region, and an empty region list yields an empty list.
        /// </summary>
        private async Task<List<SpotifyBrowseCategory>> GetBrowseCategories(List<string> regions)
        {
            var allCategories = new List<SpotifyBrowseCategory>();

            foreach (var region in regions)
            {
                var regionCategories = await _spotifyBrowseManager.GetSpotifyBrowseCategoriesAsync(region);

                allCategories.AddRange(regionCategories);
            }

            return allCategories;
        }

        /// <summary>
        /// Turns dated totals into day-over-day changes. Entries are sorted by date and each is
        /// compared with the one before it, and a change is emitted only when that previous entry
        /// is exactly one calendar day earlier. The first entry and any entry after a gap therefore
        /// produce nothing. Example: 100 on the 1st, 130 on the 2nd and 125 on the 4th give a
        /// single entry for the 2nd with value 30.
        /// </summary>
        private IEnumerable<GraphEntry<int>> BuildDailyChange(Dictionary<DateTime, uint> stats)
        {
            return stats
                .OrderBy(e => e.Key)
                .SelectWithPrevious((previous, current) =>
                {
                    // Only the date parts are compared, so the time of day is ignored when
                    // checking adjacency, while the emitted entry keeps the full timestamp of the
                    // current key. Two keys on the same day are not one day apart, so the later
                    // one yields nothing.
                    if (previous.Key.Date == current.Key.Date.AddDays(-1))
                    {
                        // The subtraction is done on uint. In an unchecked context a drop wraps
                        // around and the int cast turns it back into a negative number: 125 - 130
                        // becomes 4294967291, and the cast yields -5.
                        return new GraphEntry<int>
                        {
                            Date = current.Key,
                            Value = (int)(current.Value - previous.Value)
                        };
                    }

                    // Non-adjacent pairs map to null here, and the Where below removes them, so
                    // callers never receive null entries.
                    return null;
                })
                .Where(s => s != null);
        }

        /// <summary>
        /// Applies the same day-over-day rule to a list of PlaylistStat rows, differencing
        /// Subscribers by Date. Nothing here filters the rows, so every row in the list takes part
        /// in the adjacency check.
        /// </summary>
        private IEnumerable<GraphEntry<int>> BuildDailyChange(List<PlaylistStat> stats)
        {
            return stats
                .OrderBy(e => e.Date)
                .SelectWithPrevious((previous, current) =>
                {
                    if (previous.Date.Date == current.Date.Date.AddDays(-1))
                    {
                        return new GraphEntry<int>
                        {
                            Date = current.Date,
                            Value = (int) (current.Subscribers - previous.Subscribers)
                        };
                    }

                    return null;
                })
                .Where(s => s != null);
        }

        /// <summary>
        /// Uses DateTime.TryParse, which follows the current culture, and returns null instead of
        /// throwing for a null, empty or unparseable string. Both startDate and endDate go through
        /// this method despite its parameter name.
        /// </summary>
        private DateTime? GetDate(string startDate)
        {
            DateTime outParsedDate;

            if (DateTime.TryParse(startDate, out outParsedDate))
                return outParsedDate;

            return null;
        }
    }
}
