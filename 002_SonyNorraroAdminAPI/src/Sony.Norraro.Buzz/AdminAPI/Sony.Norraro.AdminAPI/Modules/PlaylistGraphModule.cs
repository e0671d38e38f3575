/*
 * Nancy route handlers return playlist graph data as JSON. Each reads the playlist id and filter
 * values from the request, fetches stored statistics through injected managers, and shapes them
 * into dated series. Streams-per-user series are built per market plus an all-market total.
 * Follower totals and daily changes use one extra baseline day. Browse positions are grouped by
 * category and reduced to one point per date, or one point per month when aggregating.
 */
using MoreLinq;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyAnalytics;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Core.SpotifyBrowse.Persistence;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyAnalytics.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Sony.Norraro.AdminAPI.Utility.RequestParameterExtensions;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule : BaseModule
    {
        /// <summary>
        /// Builds one streams-per-user series per market and a combined "total" series for the
        /// requested date range, defaulting to the last 30 days up to today.
        /// </summary>
        public async Task<object> GetStreamsPerUser(dynamic parameters, CancellationToken cx)
        {
            var playlistId = this.Request.GetRequiredPlaylistId();

            var spotifyPlaylistUri = await spotifyPlaylistManager.GetLegacyUriAsync(playlistId);

            var startDate = this.GetDate((string)this.Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            var endDate = this.GetDate((string)this.Request.Query.endDate) ?? DateTime.Today;


            // The stream rows drive all later series. Each row carries a market, a date, total
            // streams and unique users.
            var playlistStreamData = await _spotifyAnalyticsManager.GetPlaylistStreamDataAsync(playlistId, spotifyPlaylistUri, SpotifyAnalyticsAccount.Account1, startDate, endDate);

            // DistinctBy keeps the first application per region code, so ToDictionary gets no
            // duplicate keys and does not throw.
            var apps = applicationInstanceManager.GetApplications().DistinctBy(a => a.SpotifyRegionCode).ToDictionary(a => a.SpotifyRegionCode, b => b.Name);

            var viewModel = new StreamsPerUserGraphViewModel
            {
                Filter = new StreamsFilter
                {
                    StartDate = startDate,
                    EndDate = endDate,
                    PlaylistUri = spotifyPlaylistUri
                }
            };

            // Each value is a ratio of sums, not an average of ratios. For example, rows of 100
            // streams/50 users and 50 streams/50 users on one date give 150/100 = 1.5.
            var seriesList = playlistStreamData
                            .GroupBy(p => p.Market)
                            .Select((p) =>
                            {
                                return new StreamsPerUserSeriesViewModel
                                {
                                    CountryCode = p.Key.ToLowerInvariant(),
                                    MarketName = apps.TryGet(p.Key.ToLower()),
                                    Entries = p
                                            .OrderBy(e => e.Date)
                                            .GroupBy(e => e.Date)
                                            .Select(d => new GraphEntry<double>
                                            {
                                                Date = d.Key,
                                                Value = ((double)d.Sum(t => t.TotalStreams) / d.Sum(t => t.UniqueUsers))
                                            }).ToList()
                                };
                            }).ToList();
            viewModel.Series.AddRange(seriesList);

            // Pools every market per date, so the total series weights markets by their user
            // counts. Its entries are sorted after projection.
            var marketTotals = new StreamsPerUserSeriesViewModel
            {
                CountryCode = "total",
                MarketName = "total",
                Entries = playlistStreamData
                            .GroupBy(d => d.Date)
                            .Select(e => new GraphEntry<double>
                            {
                                Date = e.Key,
                                Value = ((double)e.Sum(t => t.TotalStreams) / e.Sum(t => t.UniqueUsers))
                            }).OrderBy(e => e.Date).ToList()
            };

            viewModel.Series.Add(marketTotals);

            //calculate the total streams per user from all countries across full date range
            viewModel.TotalStreamsPerUser = (double)playlistStreamData.Sum(t => t.TotalStreams) / (double)playlistStreamData.Sum(t => t.UniqueUsers);

            return this.Response.AsJson(viewModel);
        }

        /// <summary>
        /// Returns two follower series: the subscriber total per day and the daily change. Both
        /// cover the requested range, which defaults to the last 30 days.
        /// </summary>
        public async Task<object> GetFollowers(dynamic parameters, CancellationToken cx)
        {
            var playlistId = this.Request.GetRequiredPlaylistId();

            var startDate = this.GetDate((string)this.Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            var endDate = this.GetDate((string)this.Request.Query.endDate) ?? DateTime.Today;

            // Fetches from the day before the start date, so the first requested day has a prior
            // value to compare against.
            var playlistStats = await _editorialPlaylistStatsManager.GetPlaylistStatsAsync(new List<string> { playlistId }, startDate.AddDays(-1), endDate, true);
            // Sorting by date must happen before Skip(1) and BuildDailyChange, because both depend
            // on the first element being the baseline day.
            playlistStats = playlistStats.OrderBy(p => p.Date).ToList();

            // Skip(1) drops the baseline day, so the total series starts at the requested start
            // date.
            var totalSubs = playlistStats.Skip(1).Select(s => new GraphEntry<int>
            {
                Date = s.Date,
                Value = (int)s.Subscribers
            }).OrderBy(e => e.Date).ToList();

            // BuildDailyChange receives the full list, including the baseline day.
            var dailyChange = this.BuildDailyChange(playlistStats).ToList();

            var series = new List<FollowerSeriesViewModel>();
            series.Add(new FollowerSeriesViewModel
            {
                FollowerType = FollowerStatType.Total.ToString(),
                Entries = totalSubs
            });
            series.Add(new FollowerSeriesViewModel
            {
                FollowerType = FollowerStatType.DailyChange.ToString(),
                Entries = dailyChange
            });

            var viewModel = new FollowersGraphViewModel
            {
                Series = series,
                Filter = new FollowersFilter
                {
                    StartDate = startDate,
                    EndDate = endDate,
                    PlaylistId = playlistId
                }
            };

            return this.Response.AsJson(viewModel);
        }

        #region Browse

        /// <summary>
        /// Returns a playlist's browse chart positions grouped by category. It covers either one
        /// day or, when aggregation is set, the whole month of the given date.
        /// </summary>
        public async Task<object> GetBrowse(dynamic parameters, CancellationToken cx)
        {
            var id = this.Request.GetRequiredPlaylistId();
            var category = (string)this.Request.Query.category;
            var date = DateTime.Parse(this.Request.Query.date);
            var aggregation = Convert.ToBoolean(this.Request.Query.aggregation);
            var filter = Convert.ToBoolean(this.Request.Query.filter);

            DateTime sdate = date;
            DateTime endDate;

            if (aggregation)
            {
                // Aggregation widens the range to the whole month. For a date in a 30-day month,
                // this gives day 1 through day 30.
                sdate = new DateTime(date.Year, date.Month, 1);
                endDate = new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
            }
            else
            {
                // For a date at midnight, this is the following midnight, giving a one-day window.
                endDate = date.Add(date.TimeOfDay.Add(TimeSpan.FromDays(1)));
            }

            var statItems = await _browseStatsManager.GetPlaylistSampledStatsAsync(id, category, sdate, endDate);

            if (filter)
            {
                //we need to filter bc a browse could contain more than one of the same playlist, and hence can end up with dup rows
                statItems = statItems.GroupBy(a => new { a.Id, a.CategoryId, a.DateOfRecord }).Select(b => b.FirstOrDefault()).ToList();
            }

            // Sorting descending before DistinctBy keeps only the latest record per playlist and
            // category, so the month collapses to one point per category.
            if (aggregation)
            {
                statItems = statItems.OrderByDescending(a => a.DateOfRecord).DistinctBy(b => new { b.Id, b.CategoryId }).ToList();
            }
            else
            {
                // Without aggregation, one record is kept per playlist, category and date, in
                // ascending date order.
                statItems = statItems.OrderBy(a => a.DateOfRecord).DistinctBy(b => new { b.Id, b.CategoryId, b.DateOfRecord }).ToList();
            }

            var groupedStats = statItems.GroupBy(a => a.CategoryId).ToList();

            // Category names come from the full category list, matched by remote id.
            var categories = await _browseCategoryManager.GetAllAsync();

            var viewModel = new BrowseGraphViewModel();

            viewModel.Filter = new BrowseFilter()
            {
                Id = id,
                StartDate = sdate,
                EndDate = endDate
            };

            foreach (var group in groupedStats)
            {
                var browseGraph = new BrowseGraphItemCategory();
                // Matches only categories whose Source is "spotify" and whose RemoteId equals the
                // group's category id.
                var category1 = categories.FirstOrDefault(a => a.Source == "spotify" && a.RemoteId == group.Key);

                // Groups with no matching category are left out of the results entirely.
                if (category1 == null)
                {
                    continue;
                }

                browseGraph.Category = category1.Name;
                browseGraph.CategoryId = category1.RemoteId;

                // Items keep the order set by the sorting above, so their positions appear
                // chronologically within the category.
                foreach (var item in group)
                {
                    var graphItem = new BrowseGraphItem();

                    graphItem.position = item.Position;
                    graphItem.dateOfRecord = item.DateOfRecord;

                    browseGraph.items.Add(graphItem);
                }

                viewModel.Results.Add(browseGraph);
            }


            return this.Response.AsJson(viewModel);
        }

        #endregion
    }
}
