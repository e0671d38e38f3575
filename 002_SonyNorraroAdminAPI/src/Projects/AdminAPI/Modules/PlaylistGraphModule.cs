/*
 * Three Nancy handlers turn playlist analytics summaries for the current application's market into
 * graph series: summed streams, summed listeners, and streams per listener. Each one reads a date
 * range and a buzz category from the query string and returns 400 when there is no current
 * application. It then fetches summaries, groups them by market and then by date, and appends a
 * "total" series that combines all markets per date. Market keys become display names through a
 * lookup built from every application, keyed by Spotify region code. Of the three, only the
 * streams-per-user handler converts thrown exceptions into an error response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using Nancy;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Bootstrap;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.SpotifyAnalytics.Data;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule : BaseModule
    {
        /// <summary>
        /// Streams graph; unlike the other two handlers, it calls the summaries overload that takes
        /// no SpotifyAnalyticsAccount argument.
        /// </summary>
        public async Task<object> GetStreamsGraphs(dynamic parameters, System.Threading.CancellationToken cx)
        {
            // When GetDate yields null, the window defaults to the 30 days ending today, and the
            // end date defaults to today.
            var startDate = this.GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            var endDate = this.GetDate((string)Request.Query.endDate) ?? DateTime.Today;
            var buzzCategory = this.GetBuzzCategoryFromRequest(Request);

            // The date and category are read before this check, but nothing is fetched when the
            // request has no current application.
            if (CurrentApplication == null)
                return HttpStatusCode.BadRequest;

            // The fetch is scoped by the application's region code, and the returned summaries can
            // still carry several Market values, hence the per-market grouping below.
            var market = CurrentApplication.SpotifyRegionCode;

            var summaries = await this._spotifyAnalyticsManager
                .GetMarketPlaylistStreamsAsync(market, startDate, endDate, (int)buzzCategory);

            // DistinctBy keeps the first application per region code, because ToDictionary throws
            // on duplicate keys; that first application's Name labels the market.
            Dictionary<string, string> apps =
                this.applicationInstanceManager
                    .GetApplications()
                    .DistinctBy(a => a.SpotifyRegionCode)
                    .ToDictionary(
                        a => a.SpotifyRegionCode,
                        a => a.Name);

            // The filter echoes the effective dates, including defaults, so the client sees the
            // range that was actually queried.
            var vm = new StreamsGraphViewModel
            {
                Series = new List<StreamsSeriesViewModel>(),
                Filter = new StreamsFilter
                {
                    StartDate = startDate,
                    EndDate = endDate
                }
            };

            // Each market becomes one series whose CountryCode is the last two characters of its
            // key (a key ending "SE" gives "SE"). MarketName falls back to the raw key when no
            // application matches. Rows sharing a date are summed into one point. Entries is not
            // materialised here, so it is evaluated when the view model is enumerated for JSON.
            var marketSeries = summaries
                .GroupBy(p => p.Market)
                .Select(p => new StreamsSeriesViewModel
                {
                    CountryCode = p.Key.Substring(p.Key.Length - 2),
                    MarketName = apps.ContainsKey(p.Key) ? apps[p.Key] : p.Key,
                    Entries = p.GroupBy(s => s.Date)
                        .Select(m => new GraphEntry<int>
                        {
                            Date = m.Key,
                            Value = m.Sum(t => t.TotalListStreams)
                        })
                });

            // AddRange enumerates the outer Select now; each series' inner Entries stays a
            // deferred query over its group.
            vm.Series.AddRange(marketSeries);

            // The total series sums TotalListStreams across every market for each date and is
            // materialised with ToList, unlike the per-market entries.
            var totalSeries = new StreamsSeriesViewModel()
            {
                CountryCode = "total",
                MarketName = "total",
                Entries = summaries
                    .GroupBy(d => d.Date)
                    .Select(m => new GraphEntry<int>
                    {
                        Date = m.Key,
                        Value = m.Sum(t => t.TotalListStreams)
                    }).ToList()
            };

            vm.Series.Add(totalSeries);

            return Response.AsJson(vm, HttpStatusCode.OK);
        }

        /// <summary>
        /// Listeners graph: same flow as the streams graph, but it sums TotalListListeners and
        /// explicitly requests the Legacy analytics account.
        /// </summary>
        public async Task<object> GetListenersGraphs(dynamic parameters, System.Threading.CancellationToken cx)
        {
            var startDate = this.GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
            var endDate = this.GetDate((string)Request.Query.endDate) ?? DateTime.Today;
            var buzzCategory = this.GetBuzzCategoryFromRequest(Request);

            if (CurrentApplication == null)
                return HttpStatusCode.BadRequest;

            var market = CurrentApplication.SpotifyRegionCode;

            var summaries = await this._spotifyAnalyticsManager
                .GetMarketPlaylistStreamsAsync(SpotifyAnalyticsAccount.Legacy, market, startDate, endDate, (int)buzzCategory);

            Dictionary<string, string> apps =
                this.applicationInstanceManager
                    .GetApplications()
                    .DistinctBy(a => a.SpotifyRegionCode)
                    .ToDictionary(
                        a => a.SpotifyRegionCode,
                        a => a.Name);

            var vm = new StreamsGraphViewModel
            {
                Series = new List<StreamsSeriesViewModel>(),
                Filter = new StreamsFilter
                {
                    StartDate = startDate,
                    EndDate = endDate
                }
            };

            var marketSeries = summaries
                .GroupBy(p => p.Market)
                .Select(p => new StreamsSeriesViewModel
                {
                    CountryCode = p.Key.Substring(p.Key.Length - 2),
                    MarketName = apps.ContainsKey(p.Key) ? apps[p.Key] : p.Key,
                    Entries = p.GroupBy(s => s.Date)
                        .Select(m => new GraphEntry<int>
                        {
                            Date = m.Key,
                            Value = m.Sum(t => t.TotalListListeners)
                        })
                });

            vm.Series.AddRange(marketSeries);

            // Summing listeners across markets per date adds per-market counts together.
            var totalSeries = new StreamsSeriesViewModel()
            {
                CountryCode = "total",
                MarketName = "total",
                Entries = summaries
                    .GroupBy(d => d.Date)
                    .Select(m => new GraphEntry<int>
                    {
                        Date = m.Key,
                        Value = m.Sum(t => t.TotalListListeners)
                    }).ToList()
            };

            vm.Series.Add(totalSeries);

            return Response.AsJson(vm, HttpStatusCode.OK);
        }

        /// <summary>
        /// Streams-per-listener graph: same fetch and grouping as the listeners graph, with each
        /// point being a ratio rather than a sum.
        /// </summary>
        public async Task<object> GetStreamsPerUserGraphs(dynamic parameters, System.Threading.CancellationToken cx)
        {
            try
            {
                var startDate = this.GetDate((string)Request.Query.startDate) ?? DateTime.Today.AddDays(-30);
                var endDate = this.GetDate((string)Request.Query.endDate) ?? DateTime.Today;
                var buzzCategory = this.GetBuzzCategoryFromRequest(Request);

                if (CurrentApplication == null)
                    return HttpStatusCode.BadRequest;

                var market = CurrentApplication.SpotifyRegionCode;

                var summaries = await this._spotifyAnalyticsManager
                    .GetMarketPlaylistStreamsAsync(SpotifyAnalyticsAccount.Legacy, market, startDate, endDate, (int)buzzCategory);

                Dictionary<string, string> apps =
                    this.applicationInstanceManager
                        .GetApplications()
                        .DistinctBy(a => a.SpotifyRegionCode)
                        .ToDictionary(
                            a => a.SpotifyRegionCode,
                            a => a.Name);

                // This handler uses its own view model types because the points carry double
                // values instead of int.
                var vm = new StreamsPerUserGraphViewModel
                {
                    Series = new List<StreamsPerUserSeriesViewModel>(),
                    Filter = new StreamsFilter
                    {
                        StartDate = startDate,
                        EndDate = endDate
                    }
                };

                var marketSeries = summaries
                    .GroupBy(p => p.Market)
                    .Select(p => new StreamsPerUserSeriesViewModel
                    {
                        CountryCode = p.Key.Substring(p.Key.Length - 2),
                        MarketName = apps.ContainsKey(p.Key) ? apps[p.Key] : p.Key,
                        Entries = p.GroupBy(s => s.Date)
                            .Select(m => new GraphEntry<double>
                            {
                                Date = m.Key,
                                Value = Math.Round((double)m.Sum(t => t.TotalListStreams) / m.Sum(t => t.TotalListListeners), 2)
                            })
                    });

                vm.Series.AddRange(marketSeries);

                // The total ratio is computed from summed streams over summed listeners across all
                // markets, not as an average of the per-market ratios.
                var totalSeries = new StreamsPerUserSeriesViewModel()
                {
                    CountryCode = "total",
                    MarketName = "total",
                    Entries = summaries
                        .GroupBy(d => d.Date)
                        .Select(m => new GraphEntry<double>
                        {
                            Date = m.Key,
                            Value = Math.Round((double)m.Sum(t => t.TotalListStreams) / m.Sum(t => t.TotalListListeners), 2)
                        }).ToList()
                };

                vm.Series.Add(totalSeries);

                return Response.AsJson(vm, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                // Any exception raised in the block above, including from the analytics fetch or
                // the lookup construction, is passed to Error instead of propagating out of the
                // handler.
                return Error(e);
            }
        }
    }
}
