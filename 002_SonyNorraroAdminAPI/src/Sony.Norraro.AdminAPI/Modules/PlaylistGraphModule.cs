/*
 * Serves three graph endpoints for one market's playlists: streams per user, follower totals with
 * daily change, and percentage of users reached. Each handler reads optional startDate and endDate
 * query values, which default to the 30 days ending today. It also takes a category from the
 * request and uses the current application's Spotify region code as the market. Data from the
 * analytics, playlist and editorial statistics managers is grouped by market or date into series
 * of GraphEntry points and returned as JSON. Any exception is logged and answered with a 500 and a
 * fixed message.
 */
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Playlists;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyAnalytics.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using System.Threading.Tasks;
using MoreLinq;
using Sony.Norraro.Contracts.Definitions;
using System.Dynamic;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule : BaseModule
    {
        /// <summary>
        /// Builds one series per market of unique users streaming per date, plus "total" and
        /// "other" series of stream counts per date, and an overall streams-per-user ratio for the
        /// whole range.
        /// </summary>
        public async Task<dynamic> PlaylistStreamsPerUser(object parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                DateTime startDate = GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
                DateTime endDate = GetDate((string)Request.Query.endDate) ?? DateTime.Today;

                StaticBuzzCategory category = GetBuzzCategoryFromRequest(Request);

                // Without a current application there is no region code to query by, so the
                // request is rejected before any data is fetched.
                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                string market = CurrentApplication.SpotifyRegionCode;

                var genericUserList = await this._spotifyAnalyticsManager.GetMarketPlaylistStreamsAsync(SpotifyAnalyticsAccount.UniqueAccountsTracking, market, startDate, endDate, (int)category);

                // DistinctBy keeps one application per region code, so ToDictionary cannot throw
                // on a duplicate key. The dictionary turns market codes into display names.
                var applications = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, a => a.Name);

                StreamsPerUserGraphViewModel userGraph = new StreamsPerUserGraphViewModel
                {
                    Series = new List<StreamsPerUserSeriesViewModel>(),
                    Filter = new StreamsFilter
                    {
                        StartDate = startDate,
                        EndDate = endDate
                    }
                };

                // Each market group becomes one series. Both labels fall back to the raw market
                // code when no application has that region code. Points carry UniqueUsersStreaming
                // cast to int, not stream counts.
                IEnumerable<StreamsPerUserSeriesViewModel> series = genericUserList.GroupBy(p => p.Market).Select(p => new StreamsPerUserSeriesViewModel
                {
                    CountryCode = applications.ContainsKey(p.Key) ? applications[p.Key] : p.Key,
                    MarketName = applications.ContainsKey(p.Key) ? applications[p.Key] : p.Key,
                    Entries = p.Select(i => new GraphEntry<double>
                    {
                        Date = i.StreamingDate,
                        Value = (int)i.UniqueUsersStreaming
                    }).ToList()
                });
                userGraph.Series.AddRange(series);

                // Adds up TotalStreams across all markets for each date. For example, two markets
                // with 300 and 200 streams on the same day give a single point of 500.
                userGraph.Series.Add(new StreamsPerUserSeriesViewModel
                {
                    CountryCode = "total",
                    MarketName = "total",
                    Entries = genericUserList.GroupBy(p => p.StreamingDate).Select(p => new GraphEntry<double>
                    {
                        Date = p.Key,
                        Value = (double)p.Sum(i => i.TotalStreams)
                    }).ToList()
                });
                // Built the same way as the total series, but from OtherStreams.
                userGraph.Series.Add(new StreamsPerUserSeriesViewModel
                {
                    CountryCode = "other",
                    MarketName = "other",
                    Entries = genericUserList.GroupBy(p => p.StreamingDate).Select(p => new GraphEntry<double>
                    {
                        Date = p.Key,
                        Value = (double)p.Sum(i => i.OtherStreams)
                    }).ToList()
                });

                // A single ratio over the whole range, not a per-day average. For example, 9,000
                // streams over 3,000 unique users gives 3.0. Both sums are cast to double first,
                // so a zero user total yields Infinity or NaN instead of throwing.
                userGraph.TotalStreamsPerUser = (double)genericUserList.Sum(p => p.TotalStreams) / (double)genericUserList.Sum(p => p.UniqueUsersStreaming);

                return Response.AsJson(userGraph);
            }
            catch (Exception)
            {
                // The error string carries the request start time and the user GUID so the failure
                // can be matched to the request.
                Log.Exception(Sony.Norraro.AdminSearch.LoggingHelper.BuildErrorString(StartTimeStamp, "Error processing playlist graph streams per user request!", UserGuid));

                return Response.AsJson("Error processing playlist graph streams per user request!", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Returns two follower series for the editorial playlists of the current market and
        /// category: the daily subscription totals and their day-to-day change.
        /// </summary>
        public async Task<dynamic> PlaylistFollowersGraph(object parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                DateTime startDate = GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
                DateTime endDate = GetDate((string)Request.Query.endDate) ?? DateTime.Today;

                StaticBuzzCategory category = GetBuzzCategoryFromRequest(Request);

                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                string market = CurrentApplication.SpotifyRegionCode;

                IEnumerable<SpotifyPlaylistInMarket> playlistList = await this._spotifyPlaylistManager.GetPlaylistsForMarketAsync(market, (int)category);
                // Each playlist URI is wrapped in a SpotifyLink so the statistics manager can
                // combine all playlists into one count per date.
                List<SpotifyLink> playlistsLinks = playlistList.Select(p => new SpotifyLink(p.Playlist.PlaylistUri, false)).ToList();

                // The range starts one day before startDate. The full dictionary, including that
                // extra day, goes to BuildDailyChange below, while the totals series drops one
                // entry.
                Dictionary<DateTime, uint> editorialFollowers = await this._editorialPlaylistStatsManager.GetCombinedEditorialPlaylistSubscriptionStatisticAsync(playlistsLinks, startDate.AddDays(-1), endDate);

                // Skip(1) removes the first enumerated entry, and the rest are sorted by date.
                // Values are cast from uint to int.
                List<GraphEntry<int>> editorialFollowersAll = editorialFollowers.Skip(1)
                    .Select(s => new GraphEntry<int>()
                    {
                        Date = s.Key,
                        Value = (int)s.Value
                    }).OrderBy(e => e.Date).ToList();

                List<GraphEntry<int>> editorialFollowersChange = BuildDailyChange(editorialFollowers).ToList();

                // Series order is fixed: Total first, then DailyChange, both named by the enum's
                // ToString.
                List<FollowerSeriesViewModel> sereis = new List<FollowerSeriesViewModel>();
                sereis.Add(new FollowerSeriesViewModel()
                {
                    FollowerType = FollowerStatType.Total.ToString(),
                    Entries = editorialFollowersAll
                });
                sereis.Add(new FollowerSeriesViewModel()
                {
                    FollowerType = FollowerStatType.DailyChange.ToString(),
                    Entries = editorialFollowersChange
                });

                FollowersGraphViewModel userGraph = new FollowersGraphViewModel
                {
                    Series = sereis,
                    Filter = new FollowersFilter
                    {
                        StartDate = startDate,
                        EndDate = endDate
                    }
                };

                return Response.AsJson(userGraph);
            }
            catch (Exception ex)
            {
                Log.Exception(Sony.Norraro.AdminSearch.LoggingHelper.BuildErrorString(StartTimeStamp, "Error processing playlist followers graph request!", UserGuid, ex));

                return Response.AsJson("Error processing playlist followers graph request!", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Produces two percentage series per date: users reached by the category's playlists
        /// against totalMarketsUsers, and a second series filled by CalculateUniqueUsers.
        /// </summary>
        public async Task<dynamic> PlaylistStreamsPercentage(object parameters, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                DateTime startDate = GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
                DateTime endDate = GetDate((string)Request.Query.endDate) ?? DateTime.Today;

                StaticBuzzCategory category = GetBuzzCategoryFromRequest(Request);

                if (CurrentApplication == null)
                {
                    return HttpStatusCode.BadRequest;
                }

                string market = CurrentApplication.SpotifyRegionCode;

                var genericUserList = await this._spotifyAnalyticsManager.GetMarketPlaylistStreamsAsync(SpotifyAnalyticsAccount.UniqueAccountsTracking, market, startDate, endDate, (int)category);

                var applications = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, a => a.Name);

                StreamsPercentageGraphViewModel userGraph = new StreamsPercentageGraphViewModel
                {
                    Series = new List<StreamPercentageSeriesViewModel>(),
                    Filter = new StreamsFilter
                    {
                        StartDate = startDate,
                        EndDate = endDate
                    }
                };

                // Both series start empty and are filled one point per date inside the loop below.
                StreamPercentageSeriesViewModel macroStreams = new StreamPercentageSeriesViewModel
                {
                    Label = "Macro Playlists",
                    Entries = new List<GraphEntry<double>>()
                };

                StreamPercentageSeriesViewModel totalStreams = new StreamPercentageSeriesViewModel
                {
                    Label = "Total Playlists",
                    Entries = new List<GraphEntry<double>>()
                };

                // GroupBy yields dates in order of first appearance, so points follow the data's
                // order rather than being sorted. Each macro point is 100 times the day's summed
                // TotalUniqueUsers divided by totalMarketsUsers; for example, 2,500 of 10,000
                // gives 25.0. CalculateUniqueUsers is awaited once per date and is handed the
                // totalStreams series, since nothing is taken from its return value.
                foreach (IGrouping<DateTime, MarketPlaylistCategoryStreamSummary> periodItem in genericUserList.GroupBy(p => p.StreamingDate))
                {
                    //macro playlists
                    macroStreams.Entries.Add(new GraphEntry<double>()
                    {
                        Date = periodItem.Key,
                        Value = (double)(100.0d * periodItem.Sum(i => i.TotalUniqueUsers) / (double)totalMarketsUsers)
                    });

                    //total playlists
                    await CalculateUniqueUsers(market, periodItem, cancellationToken, totalStreams);
                }

                // Series are added in a fixed order, macro before total.
                userGraph.Series.Add(macroStreams);
                userGraph.Series.Add(totalStreams);

                return Response.AsJson(userGraph);
            }
            catch (Exception ex)
            {
                Log.Exception(Sony.Norraro.AdminSearch.LoggingHelper.BuildErrorString(StartTimeStamp, "Error processing playlist graph streams per user request!", UserGuid, ex));

                return Response.AsJson("Error processing playlist graph streams per user request!", HttpStatusCode.InternalServerError);
            }
        }
    }
}
