/*
 * Reads and writes streaming analytics kept in MySQL: daily account and market stream summaries,
 * import and processing logs, playlist stream summaries, and per-track skip/save, demographic,
 * stream and listener figures. Simple reads go to SpotifyAnalyticsFactory or to PetaPoco fetches,
 * and writes build MySqlCommand upserts on connections from DatabaseHandler. Playlist stream
 * summaries pass through the distributed cache: ids found in the cache are served from it, the
 * rest are loaded from the factory and then cached under a key per playlist. Skip/save and
 * demographic queries over more than 14 days are split into chunks that run in parallel, and the
 * chunk results are joined back in start-date order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using MoreLinq;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyAnalytics.Models;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.SpotifyAnalytics
{
    public class SpotifyAnalyticsManager
    {
        /// <summary>
        /// Holds cached lists of PlaylistStreamsSummary, one list per playlist id, under keys built
        /// by GetPlaylistStreamSummaryCacheKey; no other data in this class goes through the cache.
        /// </summary>
        readonly DistributedCacheHandler _distributedCacheHandler;

        /// <summary>
        /// Takes most read queries; overloads here that accept a SpotifyAnalyticsAccount cast it to
        /// int before passing it on.
        /// </summary>
        readonly SpotifyAnalyticsFactory _factory;

        public SpotifyAnalyticsManager(DistributedCacheHandler distributedCacheHandler, SpotifyAnalyticsFactory spotifyAnalyticsFactory)
        {
            // Both dependencies are stored exactly as given, with no null check, so a null here
            // only fails later when a cache or factory method is called.
            _distributedCacheHandler = distributedCacheHandler;
            _factory = spotifyAnalyticsFactory;
        }

        // OLD
        public async Task<DateTime> GetLatestDayWithDataAsyncOld()
        {
            // Starting value of the result; the query's value replaces it whenever the reader
            // returns a row.
            var latestDate = DateTime.MinValue;

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // MAX is an aggregate over the whole filtered table, so the query gives a single
                // row holding the latest Date among entries logged with the Finished log type.
                var cmd = new MySqlCommand("SELECT Max(Date) FROM tblSpotifyAnalyticsAccountDate WHERE LogType = @logtype", conn);

                cmd.Parameters.AddWithValue("@logtype", AnalyticsLogType.Finished);

                // The reader is read for its first row only, and only column 0 (the MAX value) is
                // used.
                var reader = await cmd.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                    latestDate = reader.GetDateTime(0);
            }

            return latestDate;
        }

        // NEW
        public async Task<DateTime> GetLatestDayWithDataAsyncNew()
        {
            // Same pattern as the method above, but the latest date comes from
            // tblSpotifyAnalyticsDate rather than the account log table.
            var latestDate = DateTime.MinValue;

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Only rows for the Playlists file type with Version 2 count, so other file types
                // or versions never move this date.
                var cmd = new MySqlCommand("SELECT MAX(Date) FROM tblSpotifyAnalyticsDate WHERE FileType = @fileType AND Version = 2", conn);

                cmd.Parameters.AddWithValue("@fileType", SpotifyS3FileType.Playlists);

                var reader = await cmd.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                    latestDate = reader.GetDateTime(0);
            }

            return latestDate;
        }

        public List<StreamDataSummary> GetStreamSummary(SpotifyAnalyticsAccount account, DateTime startDate, DateTime endDate)
        {
            // The enum is cast to its int value because the factory takes a numeric account id.
            return _factory.GetStreamSummary((int)account, startDate, endDate);
        }

        public List<StreamDataSummary> GetStreamSummary(DateTime startDate, DateTime endDate)
        {
            // This overload passes no account to the factory, only the date range.
            return _factory.GetStreamSummary(startDate, endDate);
        }

        public async Task SaveStreamSummaryAsync(int accountId, StreamDataSummaryForAnalysis summary)
        {
            // A read-write connection is opened, unlike the read-only ones used by the queries in
            // this class.
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // The INSERT has no column list, so the 31 values are matched to the table's
                // columns by position; adding, removing or reordering a table column would shift
                // every value after it. On a duplicate key every metric column is overwritten with
                // the new values, while AccountId, Market and Date are not in the update list and
                // so stay as they were.
                using (var command = new MySqlCommand("INSERT INTO tblSpotifyAnalyticsAccountStreamInfo " +
                                                       "VALUES (" +
                                                       "@AccountId, " +
                                                       "@Market, " +
                                                       "@Date, " +
                                                       "@TotalStreams, " +
                                                       "@DeviceDesktopStreams, " +
                                                       "@DeviceTabletStreams, " +
                                                       "@DeviceMobileStreams, " +
                                                       "@OSAndroidStreams, " +
                                                       "@OSiOSStreams, " +
                                                       "@OSWindowsStreams, " +
                                                       "@OSMacoSStreams, " +
                                                       "@OSOtherStreams, " +
                                                       "@SourcePlaylist, " +
                                                       "@SourceSearch, " +
                                                       "@SourceArtist, " +
                                                       "@SourceAlbum, " +
                                                       "@SourceCollection, " +
                                                       "@SourceOther, " +
                                                       "@StreamsFromSonyPlaylists, " +
                                                       "@StreamsFromLocalSonyPlaylists, " +
                                                       "@UniqueUsers, " +
                                                       "@UniqueUsersSourcePlaylist, " +
                                                       "@UniqueUsersSourceSearch, " +
                                                       "@UniqueUsersSourceArtist, " +
                                                       "@UniqueUsersSourceAlbum, " +
                                                       "@UniqueUsersSourceCollection, " +
                                                       "@UniqueUsersSourceOther, " +
                                                       "@UniqueUsersDeviceDesktop, " +
                                                       "@UniqueUsersDeviceMobile, " +
                                                       "@UniqueUsersDeviceTablet) ON DUPLICATE KEY UPDATE " +
                                                       "TotalStreams = @TotalStreams, " +
                                                       "DeviceDesktopStreams = @DeviceDesktopStreams, " +
                                                       "DeviceTabletStreams = @DeviceTabletStreams, " +
                                                       "DeviceMobileStreams = @DeviceMobileStreams, " +
                                                       "OSAndroidStreams = @OSAndroidStreams, " +
                                                       "OSiOSStreams = @OSiOSStreams, " +
                                                       "OSWindowsStreams = @OSWindowsStreams, " +
                                                       "OSMacoSStreams = @OSMacoSStreams, " +
                                                       "OSOtherStreams = @OSOtherStreams, " +
                                                       "SourcePlaylist = @SourcePlaylist, " +
                                                       "SourceSearch = @SourceSearch, " +
                                                       "SourceArtist = @SourceArtist, " +
                                                       "SourceAlbum = @SourceAlbum, " +
                                                       "SourceCollection = @SourceCollection, " +
                                                       "SourceOther = @SourceOther, " +
                                                       "StreamsFromSonyPlaylists = @StreamsFromSonyPlaylists, " +
                                                       "StreamsFromLocalSonyPlaylists = @StreamsFromLocalSonyPlaylists, " +
                                                       "UniqueUsers = @UniqueUsers, " +
                                                       "UniqueUsersSourcePlaylist = @UniqueUsersSourcePlaylist, " +
                                                       "UniqueUsersSourceSearch = @UniqueUsersSourceSearch, " +
                                                       "UniqueUsersSourceArtist = @UniqueUsersSourceArtist, " +
                                                       "UniqueUsersSourceAlbum = @UniqueUsersSourceAlbum, " +
                                                       "UniqueUsersSourceCollection = @UniqueUsersSourceCollection, " +
                                                       "UniqueUsersSourceOther = @UniqueUsersSourceOther, " +
                                                       "UniqueUsersDeviceDesktop = @UniqueUsersDeviceDesktop, " +
                                                       "UniqueUsersDeviceMobile = @UniqueUsersDeviceMobile, " +
                                                       "UniqueUsersDeviceTablet = @UniqueUsersDeviceTablet", conn))
                {
                    // Each parameter name must match its placeholder in the SQL text exactly; a
                    // missing or misspelled one leaves a placeholder unbound and the command
                    // fails.
                    command.Parameters.AddWithValue("@AccountId", accountId);
                    command.Parameters.AddWithValue("@Market", summary.Market);
                    command.Parameters.AddWithValue("@Date", summary.Date);
                    command.Parameters.AddWithValue("@TotalStreams", summary.TotalStreams);
                    command.Parameters.AddWithValue("@DeviceDesktopStreams", summary.DeviceDesktopStreams);
                    command.Parameters.AddWithValue("@DeviceTabletStreams", summary.DeviceTabletStreams);
                    command.Parameters.AddWithValue("@DeviceMobileStreams", summary.DeviceMobileStreams);
                    command.Parameters.AddWithValue("@OSAndroidStreams", summary.OSAndroidStreams);
                    command.Parameters.AddWithValue("@OSiOSStreams", summary.OSiOSStreams);
                    command.Parameters.AddWithValue("@OSWindowsStreams", summary.OSWindowsStreams);
                    // The model property OSMacOSStreams is bound to the placeholder spelled
                    // @OSMacoSStreams, matching the spelling used in the SQL text above.
                    command.Parameters.AddWithValue("@OSMacoSStreams", summary.OSMacOSStreams);
                    command.Parameters.AddWithValue("@OSOtherStreams", summary.OSOtherStreams);
                    command.Parameters.AddWithValue("@SourcePlaylist", summary.SourcePlaylist);
                    command.Parameters.AddWithValue("@SourceSearch", summary.SourceSearch);
                    command.Parameters.AddWithValue("@SourceArtist", summary.SourceArtist);
                    command.Parameters.AddWithValue("@SourceAlbum", summary.SourceAlbum);
                    command.Parameters.AddWithValue("@SourceCollection", summary.SourceCollection);
                    command.Parameters.AddWithValue("@SourceOther", summary.SourceOther);
                    command.Parameters.AddWithValue("@StreamsFromSonyPlaylists", summary.StreamsFromSonyPlaylists);
                    command.Parameters.AddWithValue("@StreamsFromLocalSonyPlaylists", summary.StreamsFromLocalSonyPlaylists);
                    command.Parameters.AddWithValue("@UniqueUsers", summary.UniqueUsers);
                    command.Parameters.AddWithValue("@UniqueUsersSourcePlaylist", summary.UniqueUsersSourcePlaylist);
                    command.Parameters.AddWithValue("@UniqueUsersSourceSearch", summary.UniqueUsersSourceSearch);
                    command.Parameters.AddWithValue("@UniqueUsersSourceArtist", summary.UniqueUsersSourceArtist);
                    command.Parameters.AddWithValue("@UniqueUsersSourceAlbum", summary.UniqueUsersSourceAlbum);
                    command.Parameters.AddWithValue("@UniqueUsersSourceCollection", summary.UniqueUsersSourceCollection);
                    command.Parameters.AddWithValue("@UniqueUsersSourceOther", summary.UniqueUsersSourceOther);
                    command.Parameters.AddWithValue("@UniqueUsersDeviceDesktop", summary.UniqueUsersDeviceDesktop);
                    command.Parameters.AddWithValue("@UniqueUsersDeviceMobile", summary.UniqueUsersDeviceMobile);
                    command.Parameters.AddWithValue("@UniqueUsersDeviceTablet", summary.UniqueUsersDeviceTablet);

                    // A single upsert; calling it again with the same summary rewrites the same
                    // row rather than adding a new one.
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Sets a log of Spotify Analytics data from a date
        /// </summary>
        /// <param name="accountId">The account ID</param>
        /// <param name="market">The market the log is targeted towards</param>
        /// <param name="logType">The type of log</param>
        /// <param name="analyticsDate">The date of the resource in question</param>
        public async Task SetSpotifyAnalyticsLogAsync(int accountId, string market, AnalyticsLogType logType, DateTime analyticsDate, int version)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Writing the same account, market, date, log type and version again does not add
                // a row; on a duplicate key only Timestamp is refreshed to CURRENT_TIMESTAMP.
                var cmd = new MySqlCommand("INSERT INTO tblSpotifyAnalyticsAccountDate (AccountId, Market, Date, LogType, Version) VALUES(@accountId, @market, @analyticsDate, @logType, @version) ON DUPLICATE KEY UPDATE Timestamp = CURRENT_TIMESTAMP", conn);
                cmd.Parameters.AddWithValue("@accountId", accountId);
                cmd.Parameters.AddWithValue("@market", market);
                cmd.Parameters.AddWithValue("@analyticsDate", analyticsDate);
                // The AnalyticsLogType enum is passed as the parameter value, and the query
                // methods below filter on the same column with the same enum.
                cmd.Parameters.AddWithValue("@logType", logType);
                cmd.Parameters.AddWithValue("@version", version);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Gets log of Spotify Analytics data from a date
        /// </summary>
        /// <param name="accountId">The account ID</param>
        /// <param name="analyticsDate">The date of the resource in question</param>
        /// <returns>A dictionary of market log dates. Any markets planned or not executed will not be returned</returns>
        public async Task<Dictionary<string, DateTime>> GetSpotifyAnalyticsLogAsync(int accountId, DateTime analyticsDate, AnalyticsLogType logType, int version)
        {
            // Keyed by market, so the result holds at most one date per market.
            var dates = new Dictionary<string, DateTime>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The query returns rows for one account, date, log type and version, newest
                // Timestamp first. Since each row already matches the requested date, every value
                // in the dictionary equals analyticsDate; the keys show which markets have been
                // logged.
                var cmd = new MySqlCommand("SELECT Market, Date FROM tblSpotifyAnalyticsAccountDate WHERE AccountId=@accountId AND Date=@date AND LogType=@logType AND Version=@version ORDER BY Timestamp DESC", conn);
                cmd.Parameters.AddWithValue("@accountId", accountId);
                cmd.Parameters.AddWithValue("@date", analyticsDate);
                cmd.Parameters.AddWithValue("@logType", logType);
                cmd.Parameters.AddWithValue("@version", version);

                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                    dates.Add(reader.GetString(0), reader.GetDateTime(1));

                reader.Close();
            }

            return dates;
        }

        /// <summary>
        /// This method returns the log entries of a log type and version
        /// </summary>
        /// <param name="logType">The log type</param>
        public async Task<List<SpotifyAnalyticsAccountDateLogEntry>> GetSpotifyAnalyticsLogAsync(AnalyticsLogType logType, int version)
        {
            // The SQL starts with WHERE, so PetaPoco builds the SELECT from the
            // SpotifyAnalyticsAccountDateLogEntry mapping; @0 and @1 bind logType and version by
            // position. The fetch is synchronous, so the returned task is already complete.
            return   PetaPocoRepository.ReadOnlyInstance
                .Fetch<SpotifyAnalyticsAccountDateLogEntry>
                    ("WHERE logType=@0 AND Version = @1", logType, version);
        }

        /// <summary>
        /// Asynchronously gets playlist stream data for a given period
        /// </summary>
        /// <param name="playlistId">Spotify playlist ID</param>
        /// <param name="legacyPlaylistUri">Spotify legacy playlist URI</param>
        /// <param name="startDate">Start date for query</param>
        /// <param name="endDate">End date for query</param>
        /// <returns>A collection of dates with relevant data</returns>
        public async Task<List<PlaylistStreamDataSummary>> GetPlaylistStreamDataAsync(string playlistId, string legacyPlaylistUri, DateTime startDate, DateTime endDate)
        {
            // A null account is passed to the factory, while the overload below passes the
            // account's int value.
            return await _factory.GetPlaylistStreamDataAsync(playlistId, legacyPlaylistUri, null, startDate, endDate);
        }

        /// <summary>
        /// Asynchronously gets playlist stream data for a given period
        /// </summary>
        /// <param name="playlistId">Spotify playlist ID</param>
        /// <param name="legacyPlaylistUri">Spotify legacy playlist URI</param>
        /// <param name="account">The Spotify analytics account to get data for</param>
        /// <param name="startDate">Start date for query</param>
        /// <param name="endDate">End date for query</param>
        /// <returns>A collection of dates with relevant data</returns>
        public async Task<List<PlaylistStreamDataSummary>> GetPlaylistStreamDataAsync(string playlistId, string legacyPlaylistUri, SpotifyAnalyticsAccount account, DateTime startDate, DateTime endDate)
        {
            return await _factory.GetPlaylistStreamDataAsync(playlistId, legacyPlaylistUri, (int)account, startDate, endDate);
        }

        /// <summary>
        /// Get a summary of playlist spotify streaming data, from the cache where available and from the database otherwise
        /// </summary>
        /// <param name="playlistIds">Collection of expected playlists</param>
        /// <returns>Results from any source that was successful</returns>
        public async Task<List<PlaylistStreamsSummary>> GetPlaylistsStreamSummaryAsync(List<string> playlistIds)
        {
            // Step one: collect whatever is cached for each requested id; ids with nothing in the
            // cache add no entries.
            var cachedStreamSummaries = await GetCachedPlaylistStreamSummariesAsync(playlistIds);

            // Except yields distinct ids, so an id repeated in playlistIds is queried at most
            // once. For example, with ids a, b, c and only b cached, a and c go to the database.
            var playlistsNotFromCache = playlistIds.Except(cachedStreamSummaries.Select(p => p.PlaylistId)).ToList();

            if (playlistsNotFromCache.Any())
            {
                // Only the missing ids are loaded, and the results are written to the cache before
                // being returned so that the next call can be served from it.
                var dbResults = await _factory.GetPlaylistsStreamSummaryAsync(playlistsNotFromCache);

                await CachePlaylistStreamSummariesAsync(dbResults);

                // Union drops duplicates by the type's equality comparison, and the cached
                // summaries come first in the combined list.
                return cachedStreamSummaries.Union(dbResults).ToList();
            }

            // When every id was found in the cache, the database is not queried at all.
            return cachedStreamSummaries;
        }

        /// <summary>
        /// Groups database rows by playlist id and stores each group as one list, so a cached entry
        /// always holds every row loaded for that playlist. A playlist for which the database
        /// returned no rows forms no group and is not cached, so it is queried again on every call.
        /// </summary>
        async Task CachePlaylistStreamSummariesAsync(List<PlaylistStreamsSummary> dbResults)
        {
            foreach (var playlistResults in dbResults.GroupBy(r => r.PlaylistId))
            {
                var cacheKey = GetPlaylistStreamSummaryCacheKey(playlistResults.Key);

                // Put is called synchronously even though the method is async; nothing in this
                // method is awaited.
                _distributedCacheHandler.Put(cacheKey, playlistResults.ToList());
            }
        }

        /// <summary>
        /// Reads one cache key per playlist id and concatenates the hits in the order of
        /// playlistIds.
        /// </summary>
        async Task<List<PlaylistStreamsSummary>> GetCachedPlaylistStreamSummariesAsync(List<string> playlistIds)
        {
            var summaries = new List<PlaylistStreamsSummary>();

            foreach (var playlistId in playlistIds)
            {
                var cacheKey = GetPlaylistStreamSummaryCacheKey(playlistId);

                // The as-cast turns a missing entry, or one stored as some other type, into null,
                // and either case counts as a cache miss.
                var cachedResult = _distributedCacheHandler.Get(cacheKey) as List<PlaylistStreamsSummary>;

                if (cachedResult != null)
                {
                    summaries.AddRange(cachedResult);
                }
            }

            return summaries;
        }

        public async Task<List<MarketPlaylistCategoryStreamSummary>> GetMarketPlaylistStreamsAsync(DateTime date, int buzzCategoryId)
        {
            // The market stream reads below hand their arguments straight to the factory; the
            // overload with an account casts it to int.
            return await _factory.GetMarketStreamDataAsync(date, buzzCategoryId);
        }

        public async Task<List<MarketPlaylistCategoryStreamSummary>> GetMarketPlaylistStreamsAsync(string market, DateTime startDate, DateTime endDate, int buzzCategoryId)
        {
            return await _factory.GetMarketStreamDataAsync(market, startDate, endDate, buzzCategoryId);
        }

        public async Task<List<MarketPlaylistCategoryStreamSummary>> GetMarketPlaylistStreamsAsync(SpotifyAnalyticsAccount spotifyAnalyticsAccount, string market, DateTime startDate, DateTime endDate, int buzzCategoryId)
        {
            return await _factory.GetMarketStreamDataAsync((int)spotifyAnalyticsAccount, market, startDate, endDate, buzzCategoryId);
        }

        public async Task<List<PlaylistStreamsSummary>> CalculatePlaylistStreamSummaryAsync(int spotifyAnalyticsAccountId, string playlistId, string playlistUri, DateTime latestDate)
        {
            // The calculation happens in the factory; this method only passes its arguments
            // through.
            return await _factory.CalculatePlaylistStreamSummaryAsync(spotifyAnalyticsAccountId, playlistId, playlistUri, latestDate);
        }

        /// <summary>
        /// For when you need less than 100 results. Always return results sorted by isrc, date, countrycode.
        /// </summary>
        public async Task<IEnumerable<T>> GetTrackSkipSavesAsync<T>(string isrc, DateTime startDate, DateTime endDate, string countryCode)
        {
            // The isrc argument is turned into the text of the SQL IN list by
            // Maybe.ToCommaSeparated and concatenated straight into the query.
            isrc = Maybe.ToCommaSeparated(isrc);

            var sbSql = new StringBuilder();

            sbSql.Append(
                "SELECT Isrc, Date, CountryCode, SUM(Saves) AS Saves, SUM(Skips) AS Skips, SUM(Streams) AS Streams FROM tblSpotifyTrackSkipSave ");

            // The quoted words 'startDate' and 'endDate' are placeholders, not parameters;
            // ExeRequestForDateRangeAsync replaces them with formatted dates for each range it
            // runs, so the same template serves every chunk.
            sbSql.Append(
                "WHERE isrc IN (" + isrc + ") AND Date >= 'startDate' AND Date <= 'endDate' ");

            // With an empty or whitespace country code the country filter is left out, so all
            // countries are summed.
            if (!string.IsNullOrWhiteSpace(countryCode))
            {
                sbSql.Append(
                    "AND countryCode = '" + Maybe.ToSingleString(countryCode) + "' ");
            }

            // Rows are grouped per Date, CountryCode and Isrc, so each output row sums Saves,
            // Skips and Streams for that triple.
            sbSql.Append(
                "GROUP BY Date, CountryCode, Isrc ORDER BY Isrc, Date, CountryCode; ");


            // TotalDays is fractional, so a range of exactly 14.0 days runs as a single query,
            // while 14.5 days goes to the chunked path below.
            if (endDate.Subtract(startDate).TotalDays <= 14)
            {
                return await ExeRequestForDateRangeAsync<T>(startDate, endDate, sbSql);
            }
            
            // Holds one task per chunk so they can all be awaited together.
            var asyncTasks = new List<Task>();

            // Chunk results are keyed by the Ticks of each chunk's start date, which gives the
            // sort key used to put them back in order.
            var result = new ConcurrentDictionary<long, IEnumerable<T>>();

            // Each range from Maybe.ToDateRange supplies a From and a To that bound one chunk's
            // query, and each chunk runs on the thread pool through Task.Run with its own
            // read-only connection.
            foreach (var dateRange in Maybe.ToDateRange(startDate, endDate, 14))
            {
                var date = dateRange;
                asyncTasks.Add(Task.Run(async () =>
                {
                    var res = await ExeRequestForDateRangeAsync<T>(dateRange.From, dateRange.To, sbSql);
                    // TryAdd is used because several tasks write to the dictionary at the same
                    // time.
                    result.TryAdd(date.From.Ticks, res);
                }));
            }

            // Waits for every chunk task through EnsureAllSuccessAsync before the results are
            // read.
            await asyncTasks.EnsureAllSuccessAsync();

            // Chunks are joined in start-date order. With several chunks the rows are therefore
            // grouped by chunk first and sorted by Isrc, Date and CountryCode only within each
            // chunk.
            var totalResult = result.OrderBy(x => x.Key)
                .SelectMany(x => x.Value).ToArray();

            return totalResult;
        }

        /// <summary>
        /// For when you need less than 100 results
        /// </summary>
        public async Task<IEnumerable<SpotifyTrackSkipSaves>> GetTrackSkipSavesAsync(List<string> isrcs, DateTime startDate, DateTime endDate, string countryCode)
        {
            // PetaPoco expands the @isrcs list into one parameter per item and binds the named
            // parameters from the anonymous object. A null countryCode makes the OR condition
            // true, so all countries are returned.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyTrackSkipSaves>(
                "WHERE isrc IN (@isrcs) AND date >= @startDate AND date <= @endDate AND (@countryCode IS NULL OR countryCode = @countryCode)",
                new
                {
                    isrcs,
                    startDate,
                    endDate,
                    countryCode
                });
        }

        public async Task<IEnumerable<T>> GetTrackDemographicsAsync<T>(string isrc, DateTime startDate, DateTime endDate, string countryCode)
        {
            using (await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Builds the same kind of date-templated query as GetTrackSkipSavesAsync, but over
                // demographic columns, and follows the same single-or-chunked path.
                isrc = Maybe.ToCommaSeparated(isrc);

                var sbSql = new StringBuilder();

                sbSql.Append(
                    "SELECT     d.Date,     d.ReportCountryCode as CountryCode,    d.Isrc,    SUM(d.GenderFemaleAge_0_17) as GenderFemaleAge0_17,    SUM(d.GenderFemaleAge_18_22) as GenderFemaleAge18_22,     SUM(d.GenderFemaleAge_23_27) as GenderFemaleAge23_27,     SUM(d.GenderFemaleAge_28_34) as GenderFemaleAge28_34,     SUM(d.GenderFemaleAge_35_44) as GenderFemaleAge35_44,     SUM(d.GenderFemaleAge_45_59) as GenderFemaleAge45_59,     SUM(d.GenderFemaleAge_60_150) as GenderFemaleAge60_150,    SUM(d.GenderFemaleAge_unknown) as GenderFemaleAgeUnknown,    SUM(d.GenderMaleAge_0_17) as GenderMaleAge0_17,    SUM(d.GenderMaleAge_18_22) as GenderMaleAge18_22,    SUM(d.GenderMaleAge_23_27) as GenderMaleAge23_27,    SUM(d.GenderMaleAge_28_34) as GenderMaleAge28_34,    SUM(d.GenderMaleAge_35_44) as GenderMaleAge35_44,    SUM(d.GenderMaleAge_45_59) as GenderMaleAge45_59,    SUM(d.GenderMaleAge_60_150) as GenderMaleAge60_150,    SUM(d.GenderMaleAge_unknown) as GenderMaleAgeUnknown,    SUM(d.GenderNeutralAge_0_17) as GenderNeutralAge0_17,    SUM(d.GenderNeutralAge_18_22) as GenderNeutralAge18_22,    SUM(d.GenderNeutralAge_23_27) as GenderNeutralAge23_27,    SUM(d.GenderNeutralAge_28_34) as GenderNeutralAge28_34,    SUM(d.GenderNeutralAge_35_44) as GenderNeutralAge35_44,    SUM(d.GenderNeutralAge_45_59) as GenderNeutralAge45_59,    SUM(d.GenderNeutralAge_60_150) as GenderNeutralAge60_150,    SUM(d.GenderNeutralAge_unknown) as GenderNeutralAgeUnknown,    SUM(d.GenderUnknownAge_0_17) as GenderUnknownAge0_17,    SUM(d.GenderUnknownAge_18_22) as GenderUnknownAge18_22,    SUM(d.GenderUnknownAge_23_27) as GenderUnknownAge23_27,    SUM(d.GenderUnknownAge_28_34) as GenderUnknownAge28_34,    SUM(d.GenderUnknownAge_35_44) as GenderUnknownAge35_44,    SUM(d.GenderUnknownAge_45_59) as GenderUnknownAge45_59,    SUM(d.GenderUnknownAge_60_150) as GenderUnknownAge60_150,    SUM(d.GenderUnknownAge_unknown) as GenderUnknownAgeUnknown FROM tblSpotifyTrackStreamDemographics AS d ");

                // The quoted placeholder words are later replaced by ExeRequestForDateRangeAsync,
                // so they must appear nowhere else in the SQL text.
                sbSql.Append(
                    "WHERE isrc IN (" + isrc + ") AND Date >= 'startDate' AND Date <= 'endDate' ");

                if (!string.IsNullOrWhiteSpace(countryCode))
                {
                    sbSql.Append(
                        "AND countryCode = '" + Maybe.ToSingleString(countryCode) + "' ");
                }

                // No ORDER BY is given, so the row order within each chunk is whatever the
                // database returns.
                sbSql.Append(
                    "GROUP BY Date, CountryCode, Isrc;");

                // As in GetTrackSkipSavesAsync, a range of up to 14.0 days runs as one query and
                // anything longer is split.
                if (endDate.Subtract(startDate).TotalDays <= 14)
                {
                    return await ExeRequestForDateRangeAsync<T>(startDate, endDate, sbSql);
                }

                var asyncTasks = new List<Task>();

                var result = new ConcurrentDictionary<long, IEnumerable<T>>();

                // Each chunk runs its own query on a new connection obtained inside
                // ExeRequestForDateRangeAsync.
                foreach (var dateRange in Maybe.ToDateRange(startDate, endDate, 14))
                {
                    var date = dateRange;
                    asyncTasks.Add(Task.Run(async () =>
                    {
                        var res = await ExeRequestForDateRangeAsync<T>(dateRange.From, dateRange.To, sbSql);
                        result.TryAdd(date.From.Ticks, res);
                    }));
                }

                await asyncTasks.EnsureAllSuccessAsync();

                // Chunks are joined in start-date order using the Ticks keys, as in the skip/save
                // method.
                var totalResult = result.OrderBy(x => x.Key)
                    .SelectMany(x => x.Value).ToArray();
                return totalResult;
            }
        }

        /// <summary>
        /// This method is only suited for partial data to be fetched from the db
        /// </summary>
        public async Task<List<SpotifyTrackStream>> GetTrackStreamsAsync(List<string> isrcs,

            DateTime startDate, DateTime endDate,
            string countryCode, SpotifyAnalyticsAccount? licensor = null)
        {
            // A null licensor becomes a null id, which turns off the DistributerId filter in the
            // SQL below.
            var licensorId = licensor.HasValue? (int?) licensor.Value : null;

            // Grouping is by isrc and countryCode only, so each output row sums every matching
            // date and distributor for one track in one country. The columns that are selected
            // without a SUM take a value from the group rather than a total.
            string sql = "SELECT DistributerId, Date, CountryCode, Isrc, ReportDate, " +
                         "SUM(ReportCountryCode) AS ReportCountryCode, " +
                         "SUM(DeviceTypePersonalComputer) AS DeviceTypePersonalComputer, " +
                         "SUM(DeviceTypeCellPhone) AS DeviceTypeCellPhone, " +
                         "SUM(DeviceTypeTablet) AS DeviceTypeTablet, " +
                         "SUM(DeviceTypeGamingConsole) AS DeviceTypeGamingConsole, " +
                         "SUM(DeviceTypeSmartTvDevice) AS DeviceTypeSmartTvDevice, " +
                         "SUM(DeviceTypeConnectedAudioDevice) AS DeviceTypeConnectedAudioDevice, " +
                         "SUM(DeviceTypeBuiltinCarApplication) AS DeviceTypeBuiltinCarApplication, " +
                         "SUM(DeviceTypeOther) AS DeviceTypeOther, " +
                         "SUM(DeviceOsAndroid) AS DeviceOsAndroid, " +
                         "SUM(DeviceOsBlackberry) AS DeviceOsBlackberry, " +
                         "SUM(DeviceOsBrowser) AS DeviceOsBrowser, " +
                         "SUM(DeviceOsIos) AS DeviceOsIos, " +
                         "SUM(DeviceOsLinux) AS DeviceOsLinux, " +
                         "SUM(DeviceOsMac) AS DeviceOsMac, " +
                         "SUM(DeviceOsOther) AS DeviceOsOther, " +
                         "SUM(DeviceOsWindows) AS DeviceOsWindows, " +
                         "SUM(RepeatPlay) AS RepeatPlay, " +
                         "SUM(ShufflePlay) AS ShufflePlay, " +
                         "SUM(SourceAlbum) AS SourceAlbum, " +
                         "SUM(SourceArtist) AS SourceArtist, " +
                         "SUM(SourceChart) AS SourceChart, " +
                         "SUM(SourceCollection) AS SourceCollection, " +
                         "SUM(SourceOther) AS SourceOther, " +
                         "SUM(SourceOthersPlaylist) AS SourceOthersPlaylist, " +
                         "SUM(SourceRadio) AS SourceRadio, " +
                         "SUM(SourceSearch) AS SourceSearch, " +
                         "SUM(Streams) AS Streams " +
                         "FROM tblSpotifyTrackStreams " +
                         "WHERE (@countryCode IS NULL OR CountryCode = @countryCode) " +
                         "AND isrc IN(@isrcs) " +
                         "AND (@licensorId IS NULL OR DistributerId = @licensorId) " +
                         "AND Date >= @startDate " +
                         "AND Date <= @endDate " +
                         "GROUP BY isrc, countryCode";

            // PetaPoco binds the named parameters from the anonymous object and expands the isrcs
            // list for the IN clause. The call is synchronous despite the async signature.
            var trackStream = PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyTrackStream>(sql, new
            {
                countryCode = countryCode,
                isrcs = isrcs,
                licensorId,
                startDate = startDate,
                endDate = endDate
            });

            return trackStream;
        }

        public async Task<PlaylistCategoryStreams> CalculatePlaylistCategoryStreams(int spotifyAnalyticsAccountId,
            DateTime streamsDate, Application app, List<string> appRegions, StaticBuzzCategory buzzCategory)
        {
            // All four totals start at zero and only grow as rows are read for each region.
            var categoryStreams = new PlaylistCategoryStreams
            {
                AccountId = spotifyAnalyticsAccountId,
                Market = app.SpotifyRegionCode,
                BuzzCategoryId = (int)buzzCategory,
                Date = streamsDate,
                TotalListStreams = 0,
                LocalListStreams = 0,
                TotalListListeners = 0,
                LocalListListeners = 0
            };

            // Opens a new read-only connection and runs one query for each region in appRegions,
            // adding each result to the same totals.
            foreach (var region in appRegions)
            {
                using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
                {
                    // Only playlists that are not removed and not ignored for the music service
                    // (the LEFT JOIN with the IS NULL check) count. Local figures count only
                    // playlists whose CountryCode equals the app's region code. When the market is
                    // '_gl' the region condition always holds, otherwise only stream rows for the
                    // current region count. Because one date is filtered and rows are grouped by
                    // date, each region returns at most one row.
                    var cmd =
                        new MySqlCommand(
                            "SELECT p.BuzzCategoryId AS StreamCategory, s.date AS StreamDate, SUM(s.TotalStreams) AS TotalListStreams, SUM(IF(p.CountryCode = @market, s.TotalStreams, 0)) AS LocalListStreams, SUM(s.UniqueUsers) AS TotalListListeners, SUM(IF(p.CountryCode = @market, s.UniqueUsers, 0)) AS LocalListListeners FROM tblSpotifyPlaylist AS p INNER JOIN tblSpotifyAnalyticsAccountPlaylistStreamInfo AS s ON p.playlistId = s.playlistUri AND s.Date = @date AND s.accountId = @accountId LEFT JOIN tblPlaylistIgnoredPlaylist AS ip ON ip.playlistId=p.playlistUri AND ip.musicServiceId=@spotifyMusicServiceId WHERE p.removed = 0 AND ip.playlistID IS NULL AND p.BuzzCategoryId = @buzzCategoryId AND (@market = '_gl' OR s.Market = @region) GROUP BY s.date",
                            conn);

                    cmd.Parameters.AddWithValue("@market", app.SpotifyRegionCode);
                    cmd.Parameters.AddWithValue("@accountId", spotifyAnalyticsAccountId);
                    cmd.Parameters.AddWithValue("@region", region);
                    cmd.Parameters.AddWithValue("@date", streamsDate);
                    // The StaticBuzzCategory enum is bound as the parameter value; the result
                    // object above stores the same category as an int.
                    cmd.Parameters.AddWithValue("@buzzCategoryId", buzzCategory);
                    cmd.Parameters.AddWithValue("@spotifyMusicServiceId", MusicService.Spotify);

                    var reader = await cmd.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Sums across regions. For example, region A giving 100 total and 40 local
                        // streams and region B giving 50 and 10 results in 150 and 50.
                        categoryStreams.TotalListStreams += reader.GetIntOrFallback("TotalListStreams");
                        categoryStreams.LocalListStreams += reader.GetIntOrFallback("LocalListStreams");
                        categoryStreams.TotalListListeners += reader.GetIntOrFallback("TotalListListeners");
                        categoryStreams.LocalListListeners += reader.GetIntOrFallback("LocalListListeners");
                    }
                }
            }

            return categoryStreams;
        }

        string GetPlaylistStreamSummaryCacheKey(string playlistId)
        {
            // The version segment is part of every key, so changing it makes all existing entries
            // unreachable; readers, writers and the clear method all build keys here, so they stay
            // in step.
            return "SpotifyAnalytics_PlaylistStreamSummary_2.0_" + playlistId;
        }

        public async Task ClearPlaylistStreamSummaryCacheAsync(List<string> playlistIds)
        {
            foreach (var playlistId in playlistIds)
            {
                var cacheKey = GetPlaylistStreamSummaryCacheKey(playlistId);
                // Removes each playlist's entry so that the next GetPlaylistsStreamSummaryAsync
                // call reloads it from the database.
                _distributedCacheHandler.Remove(cacheKey);
            }
        }

        public async Task<List<SpotifyTrackListenerSummary>> GetTrackListenersAsync(List<string> isrcs, DateTime startDate, DateTime endDate, string countryCode)
        {
            // The distributor filter below is fixed to this constant, whatever arguments are
            // passed.
            const int StreamingMusicServiceId = 1;

            // PetaPoco builds the SELECT from the SpotifyTrackListenerSummary mapping; a null
            // countryCode returns all countries.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyTrackListenerSummary>(
                "WHERE isrc IN (@isrcs) AND DistributerId = @distributerId AND date >= @startDate AND date <= @endDate AND (@countryCode IS NULL OR countryCode = @countryCode)",
                new
                {
                    isrcs,
                    distributerId = StreamingMusicServiceId,
                    startDate,
                    endDate,
                    countryCode
                });
        }

        public List<SpotifyAnalyticsAggregatedDate> GetDates(DateTime startDate, DateTime endDate)
        {
            // Both bounds are strict, so the end dates themselves are excluded: asking for day 1
            // to day 3 returns only day 2.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyAnalyticsAggregatedDate>("WHERE Date > @startDate AND Date < @endDate", new { startDate, endDate });
        }

        public List<SpotifyAnalyticsPlaylistProcessedDate> GetPlaylistProcessedDates(DateTime startDate, DateTime endDate)
        {
            // Uses the same strict bounds as GetDates, but reads the playlist processed-date
            // records.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyAnalyticsPlaylistProcessedDate>("WHERE Date > @startDate AND Date < @endDate", new { startDate, endDate });
        }

        public DateTime GetLatestDate(SpotifyS3FileType fileType)
        {
            // Returns the newest date imported for one file type; when no row exists, the
            // null-conditional yields DateTime.MinValue instead.
            return PetaPocoRepository.ReadOnlyInstance.FirstOrDefaultWithSql<SpotifyAnalyticsAggregatedDate>("WHERE FileType = @fileType ORDER BY Date DESC", new { fileType = (int) fileType })?.Date ?? DateTime.MinValue;
        }

        public DateTime? GetLatestProccessedDateWithFullData()
        {
            // Only rows that have both an aggregation timestamp and a category summary timestamp
            // count; null is returned when no row qualifies.
            return PetaPocoRepository.ReadOnlyInstance.FirstOrDefaultWithSql<SpotifyAnalyticsPlaylistProcessedDate>("WHERE AggregatedTimestamp IS NOT NULL AND CategoryStreamsSummary IS NOT NULL ORDER BY Date DESC")?.Date;
        }

        public List<SpotifyAnalyticsAggregatedDate> GetImportedFiles(DateTime date)
        {
            // The @0 placeholder binds date positionally, so only rows with exactly this date
            // value are returned.
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyAnalyticsAggregatedDate>("WHERE date=@0", date);
        }

        public async Task SetMarketsAsCalculatedCategoryStreams(List<SpotifyAnalyticsAggregatedDate> importedFilesForToday, DateTime date)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // One UTC timestamp is shared by every row in the insert.
                var timestamp = DateTime.UtcNow;
                // The sv-SE culture formats a DateTime as "yyyy-MM-dd HH:mm:ss", which MySQL
                // accepts as a datetime literal when quoted.
                var sqlDateFormatCulture = CultureInfo.GetCultureInfo("sv-SE");
                // Builds one multi-row INSERT, one tuple per imported file. The country code is
                // escaped with MySqlHelper.EscapeString and the numeric DistributerId is written
                // directly. The list must hold at least one entry, or no tuple follows VALUES. On
                // a duplicate key only CategoryStreamsSummary is updated, so an existing
                // AggregatedTimestamp is left as it is.
                var cmd = new MySqlCommand("INSERT INTO tblSpotifyAnalyticsDatePlaylistProcessed (CountryCode, DistributerId, Date, CategoryStreamsSummary) VALUES " + string.Join(",", importedFilesForToday.Select(p => $"('{MySqlHelper.EscapeString(p.CountryCode)}', {p.DistributerId}, '{date.ToString(sqlDateFormatCulture)}', '{timestamp.ToString(sqlDateFormatCulture)}')")) + "ON DUPLICATE KEY UPDATE CategoryStreamsSummary = VALUES(CategoryStreamsSummary);", conn);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        public async Task SetMarketsAsAggregated(List<SpotifyAnalyticsAggregatedDate> importedFilesForToday, DateTime date)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var timestamp = DateTime.UtcNow;
                var sqlDateFormatCulture = CultureInfo.GetCultureInfo("sv-SE");
                // Same multi-row insert as SetMarketsAsCalculatedCategoryStreams, but it sets
                // AggregatedTimestamp and, on a duplicate key, updates only that column.
                // GetLatestProccessedDateWithFullData needs both columns filled in for a date to
                // count.
                var cmd = new MySqlCommand("INSERT INTO tblSpotifyAnalyticsDatePlaylistProcessed (CountryCode, DistributerId, Date, AggregatedTimestamp) VALUES " + string.Join(",", importedFilesForToday.Select(p => $"('{MySqlHelper.EscapeString(p.CountryCode)}', {p.DistributerId}, '{date.ToString(sqlDateFormatCulture)}', '{timestamp.ToString(sqlDateFormatCulture)}')")) + "ON DUPLICATE KEY UPDATE aggregatedTimestamp = VALUES(AggregatedTimestamp);", conn);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        public async Task<List<string>> GetPlaylistsWithStreams(DateTime date)
        {
            var playlistsToAggregate = new List<string>();

            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // DISTINCT ensures each playlist URI appears only once even if it has several
                // stream rows on that date.
                var cmd = new MySqlCommand("SELECT DISTINCT PlaylistUri FROM tblSpotifyPlaylistStream WHERE date = @date", conn);
                cmd.Parameters.AddWithValue("@date", date);
                var reader = await cmd.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    playlistsToAggregate.Add(reader.GetString(0));
                }
            }

            return playlistsToAggregate;
        }

        private static async Task<IEnumerable<T>> ExeRequestForDateRangeAsync<T>(DateTime startDate, DateTime endDate, StringBuilder sbSql)
        {
            // The builder is read into a string, so the shared template stays unchanged for the
            // other chunks running at the same time.
            var sql = sbSql.ToString();

            // string.Replace changes every occurrence of the word, and the quotes around the
            // placeholders in the template become the quotes around the date literals.
            var execSql = sql.Replace("startDate", startDate.ToNeutralShortDateString());
            execSql = execSql.Replace("endDate", endDate.ToNeutralShortDateString());

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // Dapper maps each result column to a property of T by name, so the SQL aliases
                // must match T's property names.
                return await conn.QueryAsync<T>(execSql);
            }
        }
    }
}
