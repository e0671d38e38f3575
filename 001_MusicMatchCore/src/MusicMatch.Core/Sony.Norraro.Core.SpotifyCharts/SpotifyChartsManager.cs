/*
 * Serves chart data through a cache-aside layer: each read method looks up a key in the
 * distributed cache, and on a miss it asks SpotifyChartsFactory and stores the result. Repeated
 * reads of a key then skip the factory until the key is evicted or expires. Keys are built from
 * fixed prefixes plus market, list type, time window, date or ISRC. SetAvailableChartAsync
 * rebuilds the same keys to evict them after a write, so the key helpers must stay in step with
 * the readers. GetChartSummaryForTrackAsync and GetLatestTrackInfoAsync combine several factory
 * queries started in parallel, and their per-track queries are not cached here.
 */
using Sony.Norraro.Core.SpotifyCharts.Data;
using Sony.Norraro.Core.SpotifyCharts.Data.Internal;
using Sony.Norraro.DistributedCaching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Core.SpotifyCharts
{
    public class SpotifyChartsManager
    {
        private readonly SpotifyChartsFactory _chartsFactory;
        private readonly DistributedCacheHandler _cacheHandler;

        /// <summary>
        /// These are cache key prefixes. The overview key is used whole with no suffix, while the
        /// date, chart and track keys get market, type, window, date or ISRC appended.
        /// </summary>
        private const string _cacheKeyAvailableCharts = "SpotifyCharts_AvailableCharts";
        private const string _cacheKeyAvailableChartsOverview = "SpotifyCharts_AvailableChartsOverview-1.0-";
        private const string _cacheKeyChartTimeWindows = "SpotifyCharts_ChartTimeWindows";
        private const string _cacheKeyChartDates = "SpotifyCharts_ChartDates_";
        private const string _cacheKeyChart = "SpotifyCharts_Chart_";
        private const string _cacheKeyTrackChart = "SpotifyCharts_TrackChart_";

        public SpotifyChartsManager(
            SpotifyChartsFactory chartsFactory,
            DistributedCacheHandler cacheHandler)
        {
            _chartsFactory = chartsFactory;
            _cacheHandler = cacheHandler;
        }

        public async Task<List<AvailableChartOverview>> GetAvailableChartsOverviewAsync()
        {
            // The constant is used directly here, and GetAvailableChartsOverviewCacheKey returns
            // the same value so the eviction in SetAvailableChartAsync hits this entry.
            string cacheKey = _cacheKeyAvailableChartsOverview;

            // The as cast turns both a miss and a cached value of another type into null, so
            // either case falls through to the factory. Anything that reads back as null,
            // including a null factory result, sends the next call to the factory again.
            List<AvailableChartOverview> availableCharts = _cacheHandler.Get(cacheKey) as List<AvailableChartOverview>;
            if (availableCharts == null)
            {
                availableCharts = await _chartsFactory.GetAvailableChartsOverviewAsync();
                // No expiry is passed, so the entry lasts until SetAvailableChartAsync removes it
                // or the cache's own policy drops it.
                _cacheHandler.Put(cacheKey, availableCharts);
            }

            return availableCharts;
        }

        public async Task<Dictionary<string, List<AvailableChart>>> GetAvailableChartsAsync(
            string market = null,
            SpotifyChartsListType? listType = null,
            SpotifyChartsTimeWindow? timeWindow = null)
        {
            // The whole unfiltered dictionary is cached under one key and the filters below run on
            // every call, so all argument combinations share one cache entry.
            string cacheKey = GetAvailableChartsCacheKey();

            Dictionary<string, List<AvailableChart>> availableCharts =
                _cacheHandler.Get(cacheKey) as Dictionary<string, List<AvailableChart>>;
            if (availableCharts == null)
            {
                availableCharts = await _chartsFactory.GetAvailableChartsAsync();
                _cacheHandler.Put(cacheKey, availableCharts);
            }

            // The market match ignores case, so "SE" keeps the key "se", and an unknown market
            // yields an empty dictionary. ToDictionary builds a new dictionary, so the cached one
            // is not changed.
            if (!string.IsNullOrWhiteSpace(market))
            {
                availableCharts = availableCharts
                    .Where((kvp) => kvp.Key.Equals(market, StringComparison.InvariantCultureIgnoreCase))
                    .ToDictionary((kvp) => kvp.Key, kvp => kvp.Value);
            }

            // The list type and time window filters keep every market key and only narrow its
            // list, so a market with no match stays present with an empty list. New lists are
            // built, so the cached lists are not changed.
            if (listType != null)
            {
                availableCharts = availableCharts.ToDictionary((chart) => chart.Key, chart => chart.Value
                    .Where((p) => p.ListType == listType.Value).ToList());
            }

            if (timeWindow != null)
            {
                availableCharts = availableCharts.ToDictionary((chart) => chart.Key, chart => chart.Value
                    .Where((p) => p.TimeWindow == timeWindow.Value).ToList());
            }

            return availableCharts;
        }

        /// <summary>
        /// Readers and SetAvailableChartAsync share these key helpers, so eviction targets the same
        /// keys the readers filled.
        /// </summary>
        private string GetAvailableChartsCacheKey()
        {
            return _cacheKeyAvailableCharts;
        }

        private string GetAvailableChartsOverviewCacheKey()
        {
            return _cacheKeyAvailableChartsOverview;
        }

        public async Task<List<DateTime>> GetChartDatesAsync(
            string market, SpotifyChartsListType chartType, SpotifyChartsTimeWindow timeWindow)
        {
            // The key lowercases the market, so "SE" and "se" share an entry. The market must not
            // be null because the key builder calls ToLowerInvariant on it.
            string cacheKey = GetDateCacheKey(market, chartType, timeWindow);

            List<DateTime> chartDates = _cacheHandler.Get(cacheKey) as List<DateTime>;
            if (chartDates == null)
            {
                chartDates = await _chartsFactory.GetChartDatesAsync(market, chartType, timeWindow);
                _cacheHandler.Put(cacheKey, chartDates);
            }

            return chartDates;
        }

        public async Task<SpotifyChart> GetChartAsync(
           string market, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow, DateTime date)
        {
            // The chart key contains the full DateTime text, so a date with a time of day is
            // cached apart from the same day at midnight. SetAvailableChartAsync evicts this entry
            // only when it is given the identical value.
            string cacheKey = GetChartCacheKey(market, listType, timeWindow, date);

            SpotifyChart chart = _cacheHandler.Get(cacheKey) as SpotifyChart;
            if (chart == null)
            {
                chart = await _chartsFactory.GetChartAsync(market, listType, timeWindow, date);
                _cacheHandler.Put(cacheKey, chart);
            }

            return chart;
        }

        public async Task<List<TrackPosition>> GetTrackChartPositions(string isrc)
        {
            // The ISRC is appended as given, so codes that differ in case or padding get separate
            // entries.
            string cacheKey = _cacheKeyTrackChart + isrc;

            List<TrackPosition> positions = _cacheHandler.Get(cacheKey) as List<TrackPosition>;
            if (positions == null)
            {
                positions = await _chartsFactory.GetAllTrackPositionsAsync(isrc);
                // Unlike the other readers, these entries expire one day after local now.
                // SetAvailableChartAsync removes no key with this prefix, so the expiry is what
                // refreshes them.
                _cacheHandler.Put(cacheKey, positions, DateTime.Now.AddDays(1));
            }

            return positions;
        }

        public async Task<Dictionary<string, List<TrackChartSummary>>> GetChartSummaryForTrackAsync(
            string isrc)
        {
            // All four queries start before any await, so they run concurrently. The overview
            // comes through the cache and the three position lists come straight from the factory.
            // A failure in any of them surfaces at its await and ends the whole method.
            var availableChartsTask = GetAvailableChartsOverviewAsync();
            var allCurrentAndPreviosPositionsTask = _chartsFactory.GetCurrentAndPreviousPositionAsync(isrc);
            var allEntryAndLatestPositionsTask = _chartsFactory.GetEntryAndLatestPositionAsync(isrc);
            var allPeakPositionsTask = _chartsFactory.GetPeakPositionsAsync(isrc);

            List<AvailableChartOverview> availableCharts = await availableChartsTask;
            List<TrackSummaryCurrentAndPreviousPosition> allCurrentAndPreviosPositions = await allCurrentAndPreviosPositionsTask;
            List<TrackSummaryLatestAndEntryPosition> allEntryAndLatestPositions = await allEntryAndLatestPositionsTask;
            List<TrackSummaryPeakPosition> allPeakPositions = await allPeakPositionsTask;

            Dictionary<string, List<TrackChartSummary>> summaryPerMarket =
                new Dictionary<string, List<TrackChartSummary>>();
            // The overview decides which markets and combinations appear: one dictionary entry per
            // distinct market string, compared case-sensitively, and one summary per list type and
            // time window inside it. Position rows for combinations missing from the overview are
            // ignored. For example, overview rows (se, A, daily), (se, B, daily) and (us, A,
            // daily) give "se" two summaries and "us" one.
            foreach (var marketGroup in availableCharts.GroupBy(c => c.Market))
            {
                string market = marketGroup.Key;

                // The list is added before the inner loop, so a market whose combinations all fail
                // still appears with an empty list. GroupBy keys are distinct, so Add never meets
                // a duplicate.
                summaryPerMarket.Add(market, new List<TrackChartSummary>());

                foreach (var market_list_window_group in marketGroup.GroupBy(c => (c.ListType, c.TimeWindow)))
                {
                    // Every item in the group shares this list type and time window, so First
                    // gives the key. When the overview holds duplicate rows, LatestDate and
                    // LatestTimestamp below also come from the first row.
                    SpotifyChartsListType listType = market_list_window_group.First().ListType;
                    SpotifyChartsTimeWindow timeWindow = market_list_window_group.First().TimeWindow;

                    try
                    {
                        // Markets are matched exactly and case-sensitively here. SingleOrDefault
                        // returns null when the track has no row for the combination, which leaves
                        // those summary fields null. It throws when there are two or more rows,
                        // and the catch then drops only this summary and moves on.
                        TrackSummaryCurrentAndPreviousPosition allCurrentAndPreviosPosition =
                        allCurrentAndPreviosPositions.SingleOrDefault(
                            (p) => p.Market == market && p.ListType == listType && p.TimeWindow == timeWindow);
                        TrackSummaryLatestAndEntryPosition allEntryAndLatestPosition =
                        allEntryAndLatestPositions.SingleOrDefault(
                            (p) => p.Market == market && p.ListType == listType && p.TimeWindow == timeWindow);
                        TrackSummaryPeakPosition allPeakPosition =
                        allPeakPositions.SingleOrDefault(
                            (p) => p.Market == market && p.ListType == listType && p.TimeWindow == timeWindow);

                        summaryPerMarket[market].Add(new TrackChartSummary()
                        {
                            ListType = listType,
                            TimeWindow = timeWindow,
                            EntryDate = allEntryAndLatestPosition?.EarliestDate,
                            EntryPosition = allEntryAndLatestPosition?.EarliestPosition,
                            PeakDate = allPeakPosition?.EarliestPeakDate,
                            PeakPosition = allPeakPosition?.PeakPosition,
                            PeakLatestDate = allPeakPosition?.LatestPeakDate,
                            LatestDate = allEntryAndLatestPosition?.LatestDate,
                            LatestPosition = allEntryAndLatestPosition?.LatestPosition,
                            CurrentPosition = allCurrentAndPreviosPosition?.CurrentPosition,
                            PreviousPosition = allCurrentAndPreviosPosition?.PreviousPosition,
                            LatestUpdateDate = market_list_window_group.First().LatestDate,
                            LatestUpdateTimestamp = market_list_window_group.First().LatestTimestamp
                        });
                    }
                    catch (Exception exc)
                    {
                        // Errors are written only to the console, so callers see a skipped
                        // combination just as a missing entry in the market's list.
                        System.Console.WriteLine(exc);
                    }
                }
            }

            return summaryPerMarket;
        }

        public async Task SetAvailableChartAsync(
            string market,
            DateTime date,
            SpotifyChartsListType listType,
            SpotifyChartsTimeWindow timeWindow,
            int version)
        {
            // The write runs first and the evictions follow, so the next read rebuilds from the
            // new data. If the write throws, nothing is evicted.
            await _chartsFactory.SetAvailableChartAsync(market, date, listType, timeWindow, version);

            // Five entries are dropped: the full list, the overview, the time-window and date
            // lists for this market and type, and the chart for this exact date. Track position
            // entries are left as they are.
            _cacheHandler.Remove(GetAvailableChartsCacheKey());
            _cacheHandler.Remove(GetAvailableChartsOverviewCacheKey());
            _cacheHandler.Remove(GetChartTimeWindowCacheKey(market, listType));
            _cacheHandler.Remove(GetDateCacheKey(market, listType, timeWindow));
            _cacheHandler.Remove(GetChartCacheKey(market, listType, timeWindow, date));
        }

        private string GetChartTimeWindowCacheKey(string market, SpotifyChartsListType listType)
        {
            // Unlike the date and chart keys, the market is not lowercased here, so the key
            // matches only when it is built with the same casing.
            return _cacheKeyChartTimeWindows + "_" + market + "_" + listType;
        }

        private string GetDateCacheKey(
            string market,
            SpotifyChartsListType chartType,
            SpotifyChartsTimeWindow timeWindow)
        {
            // For market "SE" this gives "SpotifyCharts_ChartDates_se_" followed by the chart type
            // and time window member names, joined by an underscore.
            return _cacheKeyChartDates + $"{market.ToLowerInvariant()}_{chartType}_{timeWindow}";
        }

        private string GetChartCacheKey(
            string market,
            SpotifyChartsListType chartType,
            SpotifyChartsTimeWindow timeWindow,
            DateTime date)
        {
            // The prefix and the format both supply an underscore, giving
            // "SpotifyCharts_Chart__se_" and so on. The date uses the current culture's default
            // DateTime text with the time included, so the key depends on the thread's culture.
            return _cacheKeyChart + $"_{market.ToLowerInvariant()}_{chartType}_{timeWindow}_{date}";
        }

        public async Task<SimpleTrackSummary> GetLatestTrackInfoAsync(
            string market, string isrc, SpotifyChartsListType listType, SpotifyChartsTimeWindow timeWindow)
        {
            // The five factory queries start together and are awaited in initializer order, and
            // none of them is cached. If several fail, the first failing one in that order is the
            // exception thrown.
            var earliestPositionTask = _chartsFactory.GetEarliestTrackPositionAsync(market, isrc, listType, timeWindow);
            var latestPositionTask = _chartsFactory.GetLatestTrackPositionAsync(market, isrc, listType, timeWindow);
            var earliestPeakPositionTask = _chartsFactory.GetEarliestPeakPositionAsync(market, isrc, listType, timeWindow);
            var latestPeakPositionTask = _chartsFactory.GetLatestPeakPositionAsync(market, isrc, listType, timeWindow);
            var currentPositionTask = _chartsFactory.GetCurrentTrackPosition(market, isrc, listType, timeWindow);

            return new SimpleTrackSummary()
            {
                EarliestPosition = await earliestPositionTask,
                LatestPosition = await latestPositionTask,
                EarliestPeakPosition = await earliestPeakPositionTask,
                LatestPeakPosition = await latestPeakPositionTask,
                CurrentPosition = await currentPositionTask,
            };
        }
    }
}
