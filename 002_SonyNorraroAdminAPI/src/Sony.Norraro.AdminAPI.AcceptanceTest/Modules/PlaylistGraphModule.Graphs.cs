/*
 * Builds the data behind playlist and browse-category graphs. Browse placements, stream summaries
 * and follower stats are turned into StreamsGraphViewModel objects through BuildGraph, which makes
 * one series per market or region, aggregates each day and can turn the values into running
 * totals. BrowsePlaylistDay is the row shape for a placement joined with its stream and follower
 * data. PlaylistGraphSources adds extension methods that load those rows and per-date totals and
 * percentages, mostly through ReadAsync with the fixed analytics account id bound as @account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using PetaPoco.Business;
using Sony.Norraro.AdminAPI.ViewModels.Graph;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.SpotifyBrowse;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;

namespace Sony.Norraro.AdminAPI.Modules
{
    public partial class PlaylistGraphModule
    {
        /// <summary>
        /// Groups rows by series key, then by date in ascending order, and applies value to each
        /// day's rows. For example, rows (SE, day 1, 10), (SE, day 1, 5) and (NO, day 1, 7) with a
        /// summing value give SE 15 and NO 7 for day 1. The filter shows a missing start as
        /// DateTime.MinValue and a missing end as today; the rows themselves are not filtered here.
        /// </summary>
        private static StreamsGraphViewModel BuildGraph<T>(IEnumerable<T> rows, Func<T, string> series, Func<T, DateTime> date, Func<IEnumerable<T>, int> value, DateTime? startDate, DateTime? endDate, bool cumulative = false)
        {
            return new StreamsGraphViewModel
            {
                Series = rows.GroupBy(series).Select(s => new StreamsSeriesViewModel
                {
                    CountryCode = s.Key,
                    MarketName = s.Key,
                    Entries = Accumulate(s.GroupBy(date).OrderBy(d => d.Key).Select(d => new GraphEntry<int> { Date = d.Key, Value = value(d) }), cumulative)
                }).ToList(),
                Filter = new StreamsFilter { StartDate = startDate ?? DateTime.MinValue, EndDate = endDate ?? DateTime.Today }
            };
        }

        private static List<GraphEntry<int>> Accumulate(IEnumerable<GraphEntry<int>> entries, bool cumulative)
        {
            var total = 0;
            // The running total lives in the closure, and ToList runs the projection exactly once,
            // so a second enumeration cannot carry the total over. Values 3, 4 and 5 become 3, 7
            // and 12. When cumulative is false the entries pass through unchanged.
            return entries.Select(e => cumulative ? new GraphEntry<int> { Date = e.Date, Value = total += e.Value } : e).ToList();
        }

        private static IEnumerable<BrowsePlaylistDay> InCategory(SpotifyBrowseCategory category, ILookup<string, BrowsePlaylistDay> browsePlaylists, DateTime? startDate, DateTime? endDate)
        {
            // A null category looks up the empty-string key. The lookup indexer returns an empty
            // sequence, not an exception, for a key with no rows. Both date bounds are inclusive,
            // and a null bound leaves that side open.
            return browsePlaylists[category?.CategoryId ?? string.Empty].Where(p => (startDate == null || p.Date >= startDate) && (endDate == null || p.Date <= endDate));
        }

        /// <summary>
        /// Returns 0 when whole is 0 instead of dividing by zero. Math.Round uses banker's
        /// rounding, so 250 / 100 = 2.5 rounds to 2 while 350 / 100 = 3.5 rounds to 4.
        /// </summary>
        private static int Ratio(long part, long whole) => whole == 0 ? 0 : (int)Math.Round(part / (double)whole);

        private StreamsGraphViewModel BuildSpotifyStreamsGraphViewModelFromCategory(SpotifyBrowseCategory category, ILookup<string, BrowsePlaylistDay> browsePlaylists, DateTime? startDate, DateTime? endDate)
        {
            return BuildGraph(InCategory(category, browsePlaylists, startDate, endDate), p => p.Market, p => p.Date, d => d.Sum(p => p.TotalStreams), startDate, endDate);
        }

        private StreamsGraphViewModel BuildSpotifyUsersGraphViewModelFromCategory(SpotifyBrowseCategory category, ILookup<string, BrowsePlaylistDay> browsePlaylists, DateTime? startDate, DateTime? endDate, bool cumulative)
        {
            return BuildGraph(InCategory(category, browsePlaylists, startDate, endDate), p => p.Market, p => p.Date, d => d.Sum(p => p.UniqueUsers), startDate, endDate, cumulative);
        }

        private StreamsGraphViewModel BuildSpotifyStreamsPerUsersGraphViewModel(SpotifyBrowseCategory category, ILookup<string, BrowsePlaylistDay> browsePlaylists, DateTime? startDate, DateTime? endDate)
        {
            // Streams and users are summed as long before dividing, so large day totals do not
            // overflow Int32. For example, 900 streams over 400 users gives 2.25, which is shown
            // as 2.
            return BuildGraph(InCategory(category, browsePlaylists, startDate, endDate), p => p.Market, p => p.Date, d => Ratio(d.Sum(p => (long)p.TotalStreams), d.Sum(p => (long)p.UniqueUsers)), startDate, endDate);
        }

        private StreamsGraphViewModel BuildSpotifyFollowersGraphViewModelFromCategory(SpotifyBrowseCategory category, ILookup<string, BrowsePlaylistDay> browsePlaylists, DateTime? startDate, DateTime? endDate, bool cumulative)
        {
            // cumulative is not passed on here. Summed followers are already a level for each day,
            // so the cumulative view uses them as they are and only the other view goes through
            // BuildDailyChange.
            var graph = BuildGraph(InCategory(category, browsePlaylists, startDate, endDate), p => p.Market, p => p.Date, d => d.Sum(p => p.Followers), startDate, endDate);
            if (!cumulative)
            {
                graph.Series.ForEach(s => s.Entries = s.Entries.BuildDailyChange().ToList());
            }

            return graph;
        }

        private StreamsGraphViewModel BuildSpotifyBrowsePercentageGraphViewModelFromCategory(SpotifyBrowseCategory category, ILookup<string, BrowsePlaylistDay> browsePlaylists, DateTime? startDate, DateTime? endDate, bool cumulative)
        {
            // Totals the streams of every row in the lookup, across all categories, by market and
            // date. The category rows come from the same lookup, so every market and date in a
            // category group is present as a key.
            var allStreams = browsePlaylists.SelectMany(p => p).GroupBy(p => new { p.Market, p.Date }).ToDictionary(g => g.Key, g => g.Sum(p => (long)p.TotalStreams));
            // Each day's value is the category's share of the market's streams; for example, 300
            // of 1200 gives 25. All rows in a day group share one market and date, so First()
            // supplies the key.
            return BuildGraph(InCategory(category, browsePlaylists, startDate, endDate), p => p.Market, p => p.Date,
                d => Ratio(100 * d.Sum(p => (long)p.TotalStreams), allStreams[new { d.First().Market, d.First().Date }]), startDate, endDate, cumulative);
        }

        private async Task<List<PlaylistStreamDataSummary>> GetPlaylistStreamsAsync(SpotifyPlaylist playlist, DateTime? startDate, DateTime? endDate)
        {
            // A null playlist yields no rows without calling the analytics manager. Otherwise the
            // window defaults to the last 30 days up to today.
            return playlist == null
                ? new List<PlaylistStreamDataSummary>()
                : await _spotifyAnalyticsManager.GetPlaylistStreamDataAsync(playlist.PlaylistId, playlist.PlaylistUri, startDate ?? DateTime.Today.AddDays(-30), endDate ?? DateTime.Today);
        }

        private async Task<StreamsGraphViewModel> BuildSpotifyStreamsGraphFromPlaylistViewModelAsync(SpotifyPlaylist playlist, DateTime? startDate, DateTime? endDate)
        {
            return BuildGraph(await GetPlaylistStreamsAsync(playlist, startDate, endDate), p => p.Market, p => p.Date, d => d.Sum(p => p.TotalStreams), startDate, endDate);
        }

        private async Task<StreamsGraphViewModel> BuildSpotifyUsersPlayListGraphViewModel(SpotifyPlaylist playlist, DateTime? startDate, DateTime? endDate)
        {
            return BuildGraph(await GetPlaylistStreamsAsync(playlist, startDate, endDate), p => p.Market, p => p.Date, d => d.Sum(p => p.UniqueUsers), startDate, endDate);
        }

        private async Task<StreamsGraphViewModel> BuildSpotifyStreamsPerUsersGraphViewModel(SpotifyPlaylist playlist, DateTime? startDate, DateTime? endDate)
        {
            return BuildGraph(await GetPlaylistStreamsAsync(playlist, startDate, endDate), p => p.Market, p => p.Date, d => Ratio(d.Sum(p => (long)p.TotalStreams), d.Sum(p => (long)p.UniqueUsers)), startDate, endDate);
        }

        private async Task<StreamsGraphViewModel> BuildSpotifyStreamsGraphViewModel(EditorialPlaylistWithStats editorialPlaylist, DateTime? startDate, DateTime? endDate)
        {
            var playlist = _spotifyPlaylistManager.GetPlaylist(editorialPlaylist?.Playlist.SpotifyLinkUri);
            return await BuildSpotifyStreamsGraphFromPlaylistViewModelAsync(playlist, startDate, endDate);
        }

        private StreamsGraphViewModel BuildSpotifyFollowersGraphViewModel(EditorialPlaylistWithStats editorialPlaylist)
        {
            // Series are keyed by Region, which GetEditorialPlaylistAsync fills with the
            // playlist's country code. With no playlist or no stats, the graph has no series.
            return BuildGraph(editorialPlaylist?.Stats ?? new List<PlaylistStat>(), s => s.Region, s => s.Date, d => d.Sum(s => (int)s.Subscribers), null, null);
        }

        private StreamsGraphViewModel BuildSpotifyFollowersGraphFromSpotifyPlaylistViewModel(SpotifyPlaylist playlist)
        {
            // Wrapping the playlist in a one-element sequence gives a single point for today with
            // its current follower count, or no series when playlist is null.
            var today = new[] { playlist }.Where(p => p != null);
            return BuildGraph(today, p => p.CountryCode, p => DateTime.Today, d => d.Sum(p => p.Followers), DateTime.Today, DateTime.Today);
        }

        private StreamsGraphViewModel BuildSpotifyBrowsePercentageGraphViewModelFromPlaylist(JObject playlist, DateTime? startDate, DateTime? endDate, bool cumulative)
        {
            var playlistUri = (string)playlist?["PlaylistUri"];
            var placements = playlistUri == null
                ? new List<SpotifyBrowseCategorySimpleStatItem>()
                : _spotifyBrowseManager.GetSpotifyBrowsePlaylistsAsync(playlistUri, startDate ?? DateTime.Today.AddDays(-30), endDate ?? DateTime.Today).GetAwaiter().GetResult();
            // Counts the days in the window inclusively and never goes below 1. The default 30-day
            // window gives 30 + 1 = 31.
            var days = Math.Max(1, ((endDate ?? DateTime.Today) - (startDate ?? DateTime.Today.AddDays(-30))).Days + 1);
            // Each day's value is 100 times the number of distinct categories holding the playlist
            // in that market that day, divided by the window length. For example, 2 categories in
            // a 31-day window give 200 / 31 ≈ 6.45, which rounds to 6.
            return BuildGraph(placements, p => p.Market, p => p.Date, d => Ratio(100 * d.Select(p => p.CategoryId).Distinct().Count(), days), startDate, endDate, cumulative);
        }
    }

    /// <summary>
    /// One placement of a playlist in a browse category for a market and day, joined with its
    /// stream figures. Dapper maps the query columns onto these properties by name, so renaming
    /// either side breaks the mapping.
    /// </summary>
    public class BrowsePlaylistDay
    {
        public string Category { get; set; }
        public string PlaylistUri { get; set; }
        public string Market { get; set; }
        public DateTime Date { get; set; }
        public int TotalStreams { get; set; }
        public int UniqueUsers { get; set; }
        public int Followers { get; set; }
    }

    public static class PlaylistGraphSources
    {
        public static async Task<SpotifyBrowseCategory> GetSpotifyBrowseCategoryAsync(this SpotifyBrowseManager manager, string categoryId)
        {
            // Searches markets in the order returned, loading one market's categories at a time;
            // the first category with a matching id wins. Returns null when no market has it.
            foreach (var market in await manager.GetSpotifyBrowseMarketsAsync())
            {
                var category = (await manager.GetSpotifyBrowseCategoriesAsync(market)).FirstOrDefault(c => c.CategoryId == categoryId);
                if (category != null)
                {
                    return category;
                }
            }

            return null;
        }

        public static async Task<EditorialPlaylistWithStats> GetEditorialPlaylistAsync(this EditorialPlaylistStatsManager manager, int playlistId)
        {
            // Task.Run moves the synchronous PetaPoco lookup onto the thread pool. A missing
            // playlist returns null before any stats are read.
            var playlist = await Task.Run(() => PetaPocoRepository.ReadOnlyInstance.SingleOrDefault<Contracts.Entities.EditorialPlaylist>(playlistId));
            if (playlist == null)
            {
                return null;
            }

            var stats = await manager.GetPlaylistStatsAsync(new[] { playlist.SpotifyLink.ExtractPlaylistID() }, DateTime.Today.AddDays(-30));
            // Stats start 30 days before today. Region is set to the playlist's country code so
            // the follower graph groups the stats into one series.
            stats.ForEach(s => s.Region = playlist.CountryCode);
            return new EditorialPlaylistWithStats { Playlist = playlist, Stats = stats };
        }

        public static async Task<ILookup<string, BrowsePlaylistDay>> RetrieveAllMarketBrowsePlaylistsAsync(this SpotifyAnalyticsManager manager, string market)
        {
            // The inner join keeps only placements that have stream data for the same playlist,
            // market and date under the bound account. The left join adds that day's follower
            // count, or 0 when it is absent, and DISTINCT drops rows repeated by the joins. All
            // dates for the market are read.
            var rows = await ReadAsync<BrowsePlaylistDay>(
                "SELECT DISTINCT b.Category, b.PlaylistUri, b.Market, b.Date, s.TotalStreams, s.UniqueUsers, COALESCE(f.Followers, 0) AS Followers" +
                " FROM tblSpotifyBrowseFeaturedPlaylist2 AS b" +
                " INNER JOIN tblSpotifyAnalyticsAccountPlaylistStreamInfo AS s ON s.PlaylistUri = b.PlaylistUri AND s.Market = b.Market AND s.Date = b.Date AND s.AccountId = @account" +
                " LEFT JOIN tblSpotifyPlaylistFollowerHistory AS f ON f.PlaylistId = b.PlaylistId AND f.Date = b.Date" +
                " WHERE b.Market = @market", market, null, null, null);
            return rows.ToLookup(r => r.Category);
        }

        public static async Task<IEnumerable<GraphEntry<long>>> RetrieveSonyStreamsCountryTotalsForCategoryAsync(this SpotifyAnalyticsManager manager, string market, string categoryId)
        {
            return Totals((await manager.RetrieveAllMarketBrowsePlaylistsAsync(market))[categoryId ?? string.Empty], p => p.Date, p => p.TotalStreams);
        }

        public static async Task<IEnumerable<GraphEntry<long>>> RetrieveSonyStreamsCountryTotalsForPlaylist(this SpotifyAnalyticsManager manager, string market, string playlistId, DateTime? startDate, DateTime? endDate)
        {
            return Totals(await PlaylistStreamsAsync(manager, market, playlistId, startDate, endDate), p => p.Date, p => p.TotalStreams);
        }

        public static async Task<IEnumerable<GraphEntry<uint>>> RetrieveSonyListenerCountryTotalsForCategoryAsync(this SpotifyAnalyticsManager manager, string market, string categoryId)
        {
            return Totals((await manager.RetrieveAllMarketBrowsePlaylistsAsync(market))[categoryId ?? string.Empty], p => p.Date, p => p.UniqueUsers).Select(e => new GraphEntry<uint> { Date = e.Date, Value = (uint)e.Value });
        }

        public static async Task<IEnumerable<GraphEntry<uint>>> RetrieveSonyListenerCountryTotalsForPlaylist(this SpotifyAnalyticsManager manager, string market, string playlistId, DateTime? startDate, DateTime? endDate)
        {
            return Totals(await PlaylistStreamsAsync(manager, market, playlistId, startDate, endDate), p => p.Date, p => p.UniqueUsers).Select(e => new GraphEntry<uint> { Date = e.Date, Value = (uint)e.Value });
        }

        public static async Task<IEnumerable<GraphEntry<uint>>> RetrieveSonyFollowerCountryTotalsForCategoryAsync(this SpotifyAnalyticsManager manager, string market, string categoryId)
        {
            return Totals((await manager.RetrieveAllMarketBrowsePlaylistsAsync(market))[categoryId ?? string.Empty], p => p.Date, p => p.Followers).Select(e => new GraphEntry<uint> { Date = e.Date, Value = (uint)e.Value });
        }

        public static async Task<IEnumerable<GraphEntry<uint>>> RetrieveSonyFollowerCountryTotalsForPlaylist(this SpotifyAnalyticsManager manager, string market, string playlistId, DateTime? startDate, DateTime? endDate)
        {
            // This query reads the follower history table alone, so the unqualified DateFilter
            // applies to its own Date column. Rows are ordered by date in memory before the uint
            // conversion.
            var followers = await ReadAsync<GraphEntry<long>>("SELECT Date, Followers AS Value FROM tblSpotifyPlaylistFollowerHistory WHERE PlaylistId = @playlist" + DateFilter, market, playlistId, startDate, endDate);
            return followers.OrderBy(e => e.Date).Select(e => new GraphEntry<uint> { Date = e.Date, Value = (uint)e.Value });
        }

        public static async Task<IEnumerable<GraphEntry<double>>> RetrieveSonyStreamsPerListenerCountryTotalsForPlaylist(this SpotifyAnalyticsManager manager, string market, string playlistId, DateTime startDate, DateTime endDate)
        {
            // For each date, divides total streams by unique users and rounds to two decimals; for
            // example, 500 over 200 gives 2.5. A day with no users gives 0.
            return (await PlaylistStreamsAsync(manager, market, playlistId, startDate, endDate)).GroupBy(p => p.Date).OrderBy(d => d.Key)
                .Select(d => new GraphEntry<double> { Date = d.Key, Value = d.Sum(p => p.UniqueUsers) == 0 ? 0 : Math.Round(d.Sum(p => p.TotalStreams) / (double)d.Sum(p => p.UniqueUsers), 2) });
        }

        public static async Task<IEnumerable<MarketPlaylistCategoryStreamSummary>> RetrieveSonyMarketsForBrowsePlaylistsAsync(this SpotifyAnalyticsManager manager, string market, string categoryId, DateTime startDate, DateTime endDate)
        {
            return (await manager.RetrieveAllMarketBrowsePlaylistsAsync(market))[categoryId ?? string.Empty]
                .Where(p => p.Date >= startDate && p.Date <= endDate)
                .Select(p => new MarketPlaylistCategoryStreamSummary { AccountId = (int)SpotifyAnalyticsAccount.Sony, Market = p.Market, Date = p.Date, LocalListStreams = p.TotalStreams, LocalListListeners = p.UniqueUsers });
        }

        public static async Task<IEnumerable<GraphEntry<double>>> RetrieveSonyStreamPercentageForCategoryAsync(this SpotifyAnalyticsManager manager, string market, string categoryId, DateTime? startDate, DateTime? endDate)
        {
            // The optional bounds filter the category rows before summing per date. The percentage
            // is then taken against the market's TotalStreams column.
            var streams = Totals((await manager.RetrieveAllMarketBrowsePlaylistsAsync(market))[categoryId ?? string.Empty].Where(p => (startDate == null || p.Date >= startDate) && (endDate == null || p.Date <= endDate)), p => p.Date, p => p.TotalStreams);
            return await ShareOfMarketAsync(market, streams, "TotalStreams");
        }

        public static async Task<IEnumerable<GraphEntry<double>>> RetrieveSonyStreamPercentageForPlaylist(this SpotifyAnalyticsManager manager, string market, string playlistId, DateTime? startDate, DateTime? endDate)
        {
            return await ShareOfMarketAsync(market, await manager.RetrieveSonyStreamsCountryTotalsForPlaylist(market, playlistId, startDate, endDate), "TotalStreams");
        }

        public static async Task<IEnumerable<GraphEntry<double>>> RetrieveNorraroStreamRatioForCategoryAsync(this SpotifyAnalyticsManager manager, string market, string categoryId)
        {
            return await ShareOfMarketAsync(market, await manager.RetrieveSonyStreamsCountryTotalsForCategoryAsync(market, categoryId), "SourcePlaylist");
        }

        public static async Task<IEnumerable<GraphEntry<double>>> RetrieveNorraroStreamRatioForPlaylist(this SpotifyAnalyticsManager manager, string market, string playlistId, DateTime? startDate, DateTime? endDate)
        {
            return await ShareOfMarketAsync(market, await manager.RetrieveSonyStreamsCountryTotalsForPlaylist(market, playlistId, startDate, endDate), "SourcePlaylist");
        }

        private const string DateFilter = " AND (@start IS NULL OR Date >= @start) AND (@end IS NULL OR Date <= @end)";

        private static IEnumerable<GraphEntry<long>> Totals<T>(IEnumerable<T> rows, Func<T, DateTime> date, Func<T, long> value)
        {
            // Groups by date in ascending order and sums as long. ToList fixes the result so later
            // enumerations do not regroup the rows. Rows worth 10 and 5 on one day give a single
            // entry of 15.
            return rows.GroupBy(date).OrderBy(d => d.Key).Select(d => new GraphEntry<long> { Date = d.Key, Value = d.Sum(value) }).ToList();
        }

        private static async Task<List<PlaylistStreamDataSummary>> PlaylistStreamsAsync(SpotifyAnalyticsManager manager, string market, string playlistId, DateTime? startDate, DateTime? endDate)
        {
            // Replace qualifies every Date in the filter with the s alias, giving " AND (@start IS
            // NULL OR s.Date >= @start) AND (@end IS NULL OR s.Date <= @end)". The parameter names
            // contain no "Date", so they are left untouched.
            return await ReadAsync<PlaylistStreamDataSummary>(
                "SELECT s.* FROM tblSpotifyAnalyticsAccountPlaylistStreamInfo AS s INNER JOIN tblSpotifyPlaylist AS p ON p.PlaylistUri = s.PlaylistUri" +
                " WHERE p.PlaylistId = @playlist AND s.Market = @market AND s.AccountId = @account" + DateFilter.Replace("Date", "s.Date"), market, playlistId, startDate, endDate);
        }

        private static async Task<IEnumerable<GraphEntry<double>>> ShareOfMarketAsync(string market, IEnumerable<GraphEntry<long>> part, string marketColumn)
        {
            // marketColumn is placed into the SQL text rather than bound as a parameter, so it
            // must name a column of tblSpotifyAnalyticsAccountStreamInfo. Callers here pass
            // TotalStreams or SourcePlaylist. All dates for the market are read and summed per
            // date.
            var totals = (await ReadAsync<GraphEntry<long>>($"SELECT Date, {marketColumn} AS Value FROM tblSpotifyAnalyticsAccountStreamInfo WHERE Market = @market AND AccountId = @account", market, null, null, null))
                .GroupBy(t => t.Date).ToDictionary(g => g.Key, g => g.Sum(t => t.Value));
            // A day missing from the totals, or with a zero total, gives 0. Otherwise the share is
            // a rounded percentage; for example, 30 of 1200 gives 2.5.
            return part.Select(p => new GraphEntry<double> { Date = p.Date, Value = totals.TryGetValue(p.Date, out var total) && total > 0 ? Math.Round(100d * p.Value / total, 2) : 0 }).ToList();
        }

        private static async Task<List<T>> ReadAsync<T>(string sql, string market, string playlistId, DateTime? startDate, DateTime? endDate)
        {
            // Each query opens its own read-only connection and binds the same parameter set, with
            // the fixed account id as @account. Results are copied into a list before the
            // connection is disposed.
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                return (await conn.QueryAsync<T>(sql, new { market, playlist = playlistId, start = startDate, end = endDate, account = (int)SpotifyAnalyticsAccount.Sony })).ToList();
            }
        }
    }
}
