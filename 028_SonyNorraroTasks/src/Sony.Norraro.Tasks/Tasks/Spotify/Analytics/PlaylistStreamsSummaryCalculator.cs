/*
 * Builds per-playlist, per-market Spotify stream summaries and loads them into MySQL. Playlists
 * with stream rows in the last 56 days are read and normalised to an id plus an optional URI. For
 * each playlist, the analytics manager returns market summaries from four accounts. These are
 * merged so that streams are summed across accounts, while listener, streams-per-listener and
 * stream-day figures come from account id 1 alone. The merged rows go to a pipe-delimited file,
 * are bulk loaded with replace semantics, and are then rolled up by a SQL statement into one
 * global row per playlist, after which the cache is cleared for the processed ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify.Analytics
{
    /// <summary>
    /// Holds no per-run state: everything a run needs is passed along or gathered inside
    /// SetPlaylistStreamsSummaryAsync, so one instance can be reused for repeated runs.
    /// </summary>
    public class PlaylistStreamsSummaryCalculator
    {
        readonly SpotifyAnalyticsManager _spotifyAnalyticsManager;
        readonly Logger _logger;
        /// <summary>
        /// Relative folder, so the CSV lands under the process working directory; the folder must
        /// already exist because File.Open does not create directories.
        /// </summary>
        const string TempFolder = "spotifyanalytics";

        public PlaylistStreamsSummaryCalculator(SpotifyAnalyticsManager spotifyAnalyticsManager)
        {
            _spotifyAnalyticsManager = spotifyAnalyticsManager;
            // Log output goes to the logger with this shared name rather than one named after this
            // class.
            _logger = LogManager.GetLogger("SpotifyStreamingAggregatedReportApi");
        }

        public async Task SetPlaylistStreamsSummaryAsync()
        {
            //Load latest playlists that has streams (Not other playlist findings, new releases)
            //Calculate by account...
            //playlistId, market, days, streams, listeners, streams per listener

            //We need to access the database for each account
            var latestDayWithData = await _spotifyAnalyticsManager.GetLatestDayWithDataAsyncNew();
            // The parameterless entry point only resolves the reference day from the analytics
            // manager; all the work happens in the overload.
            await SetPlaylistStreamsSummaryAsync(latestDayWithData);
        }

        /// <summary>
        /// The steps must run in this order: compute, write the file, bulk load the market table,
        /// build the global table from it, then clear the cache.
        /// </summary>
        public async Task SetPlaylistStreamsSummaryAsync(DateTime latestDayWithData)
        {
            _logger.Debug("Begin SetPlaylistStreamsSummaryAsync");

            //Get all playlists that has data in the last 56 days
            var playlists = await GetPlaylistWithRecentStreamsDataAsync();
            // Each entry gets an Id and, when the source value was a URI, that URI, so the manager
            // can look the playlist up either way.
            var uriOrIdList = GetUriOrId(playlists);

            _logger.Debug($"Will calculate stream summary for {uriOrIdList.Count} playlists");

            // Summaries from every playlist are collected in a ConcurrentBag because ForEachAsync
            // runs the async body, which may add from several threads.
            var allPlayliststreamsSummaries = new ConcurrentBag<PlaylistStreamsSummary>();

            // Account id 1 in this list is the one whose listener and day figures are kept in
            // BuildPlaylistStreamsSummary; the others only add to the stream counts.
            var accounts = new[]
            {
                SpotifyAnalyticsAccount.Sony,
                SpotifyAnalyticsAccount.Orchard,
                SpotifyAnalyticsAccount.SonyMusicEntertainmentJapan,
                SpotifyAnalyticsAccount.SonyMusicEntertainmentJapanInternational,
            };

            // ItemIndex pairs each playlist with its position; the Index is used only in the
            // progress message.
            await uriOrIdList.ItemIndex().ForEachAsync(10, async playlist =>
            {
                Console.WriteLine($"Calculating for batch {playlist.Index} / {uriOrIdList.Count}");

                //Dictionary(accountId : market data streams)
                var playlistStreamsSummaries = new Dictionary<int, List<PlaylistStreamsSummary>>();

                foreach (var account in accounts)
                {
                    // Accounts are queried one after another inside each playlist's body, each
                    // call using the same latestDayWithData cut-off.
                    var marketStreamsSummaries = await _spotifyAnalyticsManager.CalculatePlaylistStreamSummaryAsync((int)account,
                        playlist.Item.Id,
                        playlist.Item.Uri,
                        latestDayWithData);

                    playlistStreamsSummaries.Add((int)account, marketStreamsSummaries);
                }

                // Flattens the per-account lists and groups them by playlist and market, so each
                // group holds every account's row for one market. For example, account 1 with 300
                // streams in SE and account 2 with 200 in SE become one SE row with 500 streams. A
                // group without an account-1 row passes null, which selects the streams-only
                // branch.
                playlistStreamsSummaries.SelectMany(p => p.Value.Select(summary => new
                    {
                        accountId = p.Key,
                        summary
                    }))
                    .GroupBy(p => new { p.summary.PlaylistId, p.summary.Market })
                    .Select(playlistMarketData => BuildPlaylistStreamsSummary(playlistMarketData.Key.PlaylistId, playlistMarketData.Key.Market,
                        playlistMarketData.Select(p => p.summary).ToList(),
                        playlistMarketData.FirstOrDefault(p => p.accountId == 1)?.summary
                   ))
                    .ForEach(p =>
                    {
                        allPlayliststreamsSummaries.Add(p);
                    });
            });

            _logger.Debug("Done calculating stream summary.");
            _logger.Debug("Writing to disk...");

            var streamPlaylistSummaryFilename = await WritePlaylistStreamsSummaryFile(allPlayliststreamsSummaries.ToList(), DateTime.Today);

            _logger.Debug("Importing to db...");

            //Load the whole csv to the db
            //“StreamDays56Days”,”StreamDays28Days”, “StreamDays14Days”, and “StreamDays7Days”

            var columns = new List<string>
            {
                "playlistId",
                "market",
                "Streams56days",
                "Streams28days",
                "Streams14days",
                "Streams7days",
                "Listeners56days",
                "Listeners28days",
                "Listeners14days",
                "Listeners7days",
                "StreamsPerListener56days",
                "StreamsPerListener28days",
                "StreamsPerListener14days",
                "StreamsPerListener7days",
                "StreamsLatest",
                "ListenersLatest",
                "StreamsPerListenerLatest",
                "StreamDays56days",
                "StreamDays28days",
                "StreamDays14days",
                "StreamDays7days",
                "TotalStreamDays",
                "LatestDate",
                "Updated",
            };

            // The columns list must match the field order written by
            // WritePlaylistStreamsSummaryFile. Replace means a row with an existing key overwrites
            // the stored one rather than being skipped.
            await BulkAddToDatabaseAsync(streamPlaylistSummaryFilename, "tblSpotifyPlaylistStreamSummary", MySqlBulkLoaderConflictOption.Replace, columns);

            // Runs only after a successful load; if the load throws, the exception propagates and
            // the CSV stays on disk.
            File.Delete(streamPlaylistSummaryFilename);

            // Runs after the market load, so the global rollup sees the rows just replaced.
            await CalculateGlobalPlaylistStreamSummaryAsync();


            var playlistIds = uriOrIdList.Select(p => p.Id).ToList();
            // The ids cleared are those computed in this run, including ids that came from URIs.
            await _spotifyAnalyticsManager.ClearPlaylistStreamSummaryCacheAsync(playlistIds);

            _logger.Debug("Done SetPlaylistStreamsSummaryAsync");
        }

        /// <summary>
        /// Aggregates the whole market-level table, not only this run's rows, into one row per
        /// PlaylistId. Streams, listeners and per-listener ratios are summed across markets, while
        /// stream-day counts and dates take the maximum. Each avg column sums the per-market daily
        /// averages: markets with 560 streams over 56 days and 280 over 28 days give avgStreams56 =
        /// 10 + 10 = 20. Columns are inserted by position, so the SELECT order must follow the
        /// global table's column order.
        /// </summary>
        async Task CalculateGlobalPlaylistStreamSummaryAsync()
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // ON DUPLICATE KEY UPDATE turns the insert into an upsert, so a playlist already
                // present gets every column overwritten with the fresh aggregate.
                const string sql = @"INSERT IGNORE INTO tblSpotifyPlaylistStreamSummaryGlobal
SELECT
PlaylistId,
SUM(Streams56days), 
SUM(Streams28days), 
SUM(Streams14days),
SUM(Streams7days),
SUM(Listeners56days), 
SUM(Listeners28days), 
SUM(Listeners14days),
SUM(Listeners7days),
SUM(StreamsLatest), 
SUM(ListenersLatest), 
SUM(StreamsPerListenerLatest),
SUM(StreamsPerListener7days), 
SUM(StreamsPerListener14days),
SUM(StreamsPerListener28days),
SUM(StreamsPerListener56days), 
MAX(StreamDays56days), 
MAX(StreamDays28days),
MAX(StreamDays14days), 
MAX(StreamDays7days), 
MAX(TotalStreamDays),
SUM(Streams56Days / StreamDays56Days) as avgStreams56,
SUM(Streams28Days / StreamDays28Days) as avgStreams28,
SUM(Streams14Days / StreamDays14Days) as avgStreams14,
SUM(Streams7Days / StreamDays7Days) as avgStreams7,
SUM(Listeners56Days / StreamDays56Days) as avgListeners56,
SUM(Listeners28Days / StreamDays28Days) as avgListeners28,
SUM(Listeners14Days / StreamDays14Days) as avgListeners14,
SUM(Listeners7Days / StreamDays7Days) as avgListeners7,
MAX(LatestDate), 
MAX(Updated) 
FROM tblSpotifyPlaylistStreamSummary 
GROUP BY PlaylistId
ON DUPLICATE KEY UPDATE 
Streams56days = VALUES(Streams56days), 
Streams28days = VALUES(Streams28days), 
Streams14days = VALUES(Streams14days),
Streams7days = VALUES(Streams7days),
Listeners56days = VALUES(Listeners56days), 
Listeners28days = VALUES(Listeners28days), 
Listeners14days = VALUES(Listeners14days),
Listeners7days = VALUES(Listeners7days),
StreamsLatest = VALUES(StreamsLatest), 
ListenersLatest = VALUES(ListenersLatest), 
StreamsPerListenerLatest = VALUES(StreamsPerListenerLatest),
StreamsPerListener7days = VALUES(StreamsPerListener7days), 
StreamsPerListener14days = VALUES(StreamsPerListener14days),
StreamsPerListener28days = VALUES(StreamsPerListener28days),
StreamsPerListener56days = VALUES(StreamsPerListener56days), 
StreamDays56days = VALUES(StreamDays56days), 
StreamDays28days = VALUES(StreamDays28days),
StreamDays14days = VALUES(StreamDays14days), 
StreamDays7days = VALUES(StreamDays7days), 
TotalStreamDays = VALUES(TotalStreamDays), 
avgStreams56 = VALUES(avgStreams56),
avgStreams28 = VALUES(avgStreams28),
avgStreams14 = VALUES(avgStreams14),
avgStreams7 = VALUES(avgStreams7),
avgListeners56 = VALUES(avgListeners56),
avgListeners28 = VALUES(avgListeners28),
avgListeners14 = VALUES(avgListeners14),
avgListeners7 = VALUES(avgListeners7),
LatestDate = VALUES(LatestDate), 
Updated = VALUES(Updated)";
                var command = new MySqlCommand(sql, conn);

                await command.ExecuteNonQueryAsync();
            }
        }

        private async Task<List<string>> GetPlaylistWithRecentStreamsDataAsync()
        {
            // The 56-day window is counted back from today's local date, not from
            // latestDayWithData.
            var startDate = DateTime.Today.AddDays(-56);
            var playlists = new List<string>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // DISTINCT keeps each stored value once, but the column can hold both URIs and
                // bare ids, so one playlist may appear in both forms; GetUriOrId merges them.
                var command = new MySqlCommand(@"SELECT DISTINCT PlaylistUri FROM tblSpotifyAnalyticsAccountPlaylistStreamInfo WHERE Date >= @startDate", conn);
                command.Parameters.AddWithValue("@startDate", startDate);

                var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var playlistUri = reader.GetString(0);
                    playlists.Add(playlistUri);
                }
            }
            return playlists;
        }

        /// <summary>
        /// Loads a delimited file into a table through MySqlBulkLoader; conflictOption decides
        /// whether key clashes keep or replace existing rows.
        /// </summary>
        async Task BulkAddToDatabaseAsync(string fileName, string tableName, MySqlBulkLoaderConflictOption conflictOption = MySqlBulkLoaderConflictOption.Ignore, List<string> columns = null)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Local = true makes the client read the file and send it to the server. The line
                // terminator must equal the StreamWriter's default NewLine, which is
                // Environment.NewLine, or rows would not split.
                var loader = new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = fileName,
                    TableName = tableName,
                    FieldTerminator = "|", //Columns can't contain |
                    LineTerminator = Environment.NewLine,
                    ConflictOption = conflictOption,
                    CharacterSet = "utf8mb4", //Allow emojis
                };
                // Without a column list, fields are mapped to the table's columns in their
                // declared order.
                if (columns != null) loader.Columns.AddRange(columns);
                await loader.LoadAsync();
            }
            _logger.Info("Added " + fileName + " to database: " + tableName);
        }

        /// <summary>
        /// Pairs a playlist id with the URI it came from; Uri is null when the source value was
        /// already a bare id.
        /// </summary>
        class SpotifyPlaylistUriOrId
        {
            public string Id { get; set; }
            public string Uri { get; set; }
        }

        /// <summary>
        /// Splits values into URIs and plain ids and returns one entry per distinct id. For
        /// example, a URI from which ExtractPlaylistID yields ABC becomes {Id = ABC, Uri = that
        /// URI}, and a plain DEF becomes {Id = DEF, Uri = null}.
        /// </summary>
        List<SpotifyPlaylistUriOrId> GetUriOrId(List<string> stuff)
        {
            // Only this prefix is treated as a URI; any other value, including other Spotify URI
            // forms, is kept as a bare id.
            var uriList = stuff.Where(p => p.StartsWith("spotify:user:")).ToList();
            // URIs whose id cannot be extracted are dropped. The extracted ids must be unique,
            // since ToDictionary throws on a duplicate key.
            var uriDict = uriList.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => new { PlaylistId = new SpotifyLink(p, false).ExtractPlaylistID(), Uri = p }).Where(p => p.PlaylistId != null).ToDictionary(k => k.PlaylistId, v => v.Uri);
            // Except removes the URI values and also collapses repeated plain ids.
            var idList = stuff.Except(uriList).ToList();
            // The union merges an id that arrived both as a URI and as a bare value into one
            // entry, which then carries the URI.
            var allPlaylists = uriDict.Keys.Union(idList).Distinct().ToList();

            var playlists = new List<SpotifyPlaylistUriOrId>();
            foreach (var listId in allPlaylists)
            {
                playlists.Add(new SpotifyPlaylistUriOrId
                {
                    Id = listId,
                    Uri = uriDict.GetValueOrDefault(listId)
                });
            }

            return playlists;
        }

        /// <summary>
        /// Merges one playlist-market group across accounts. allAccounts is never empty because it
        /// comes from a GroupBy group, so Max is always defined. The ratios use account-1 streams,
        /// not the summed total: 300 streams over 100 listeners gives 3.0 even when other accounts
        /// raise Streams7days to 500.
        /// </summary>
        PlaylistStreamsSummary BuildPlaylistStreamsSummary(string playlistId,
            string market, List<PlaylistStreamsSummary> allAccounts,
            PlaylistStreamsSummary sonyData
        )
        {
            // Without an account-1 row there are no listener or day figures, so those fields and
            // the ratios are written as zero and only the summed streams are kept.
            if (sonyData == null)
            {
                //We don't have data for sony, but we should still store the rest (Can be removed after first run)
                return new PlaylistStreamsSummary
                {
                    Market = market,
                    PlaylistId = playlistId,
                    LatestDate = allAccounts.Max(p => p.LatestDate),
                    ListenersLatest = 0,
                    Listeners7days = 0,
                    Listeners14days = 0,
                    Listeners28days = 0,
                    Listeners56days = 0,
                    TotalStreamDays = 0,
                    StreamDays56Days = 0,
                    StreamDays28Days = 0,
                    StreamDays14Days = 0,
                    StreamDays7Days = 0,
                    StreamsPerListenerLatest = 0,
                    StreamsPerListener7days = 0,
                    StreamsPerListener14days = 0,
                    StreamsPerListener28days = 0,
                    StreamsPerListener56days = 0,

                    //Use sum of all accounts
                    StreamsLatest = allAccounts.Sum(p => p.StreamsLatest),
                    Streams7days = allAccounts.Sum(p => p.Streams7days),
                    Streams14days = allAccounts.Sum(p => p.Streams14days),
                    Streams28days = allAccounts.Sum(p => p.Streams28days),
                    Streams56days = allAccounts.Sum(p => p.Streams56days),
                };
            }
            return new PlaylistStreamsSummary
            {
                Market = market,
                PlaylistId = playlistId,
                LatestDate = allAccounts.Max(p => p.LatestDate),

                //Using Sony Data - stream/listeners
                ListenersLatest = sonyData.ListenersLatest,
                Listeners7days = sonyData.Listeners7days,
                Listeners14days = sonyData.Listeners14days,
                Listeners28days = sonyData.Listeners28days,
                Listeners56days = sonyData.Listeners56days,

                //Need to check for zero-division
                StreamsPerListenerLatest = SafePercentage(sonyData.StreamsLatest, sonyData.ListenersLatest),
                StreamsPerListener7days = SafePercentage(sonyData.Streams7days, sonyData.Listeners7days),
                StreamsPerListener14days = SafePercentage(sonyData.Streams14days, sonyData.Listeners14days),
                StreamsPerListener28days = SafePercentage(sonyData.Streams28days, sonyData.Listeners28days),
                StreamsPerListener56days = SafePercentage(sonyData.Streams56days, sonyData.Listeners56days),
                //Use stream data from all accounts
                StreamsLatest = allAccounts.Sum(p => p.StreamsLatest),
                Streams7days = allAccounts.Sum(p => p.Streams7days),
                Streams14days = allAccounts.Sum(p => p.Streams14days),
                Streams28days = allAccounts.Sum(p => p.Streams28days),
                Streams56days = allAccounts.Sum(p => p.Streams56days),
                //Using Sony Data - days
                TotalStreamDays = sonyData.TotalStreamDays,
                StreamDays56Days = sonyData.StreamDays56Days,
                StreamDays28Days = sonyData.StreamDays28Days,
                StreamDays14Days = sonyData.StreamDays14Days,
                StreamDays7Days = sonyData.StreamDays7Days,
            };
        }

        /// <summary>
        /// Returns the plain quotient streams / listeners, not a percentage: 250 streams and 100
        /// listeners give 2.5.
        /// </summary>
        double SafePercentage(int sonyDataStreamsLatest, int sonyDataListenersLatest)
        {
            // Zero listeners yields 0 instead of the Infinity or NaN that double division would
            // produce, keeping the file importable.
            if (sonyDataListenersLatest == 0) return 0;
            return (sonyDataStreamsLatest / (double)sonyDataListenersLatest);
        }

        /// <summary>
        /// Writes one pipe-separated line per summary and returns the path for the bulk loader.
        /// </summary>
        private async Task<string> WritePlaylistStreamsSummaryFile(List<PlaylistStreamsSummary> playlistStreamsSummaries, DateTime currentDate)
        {
            // The name includes the day, so a second run on the same day overwrites the earlier
            // file because of FileMode.Create.
            string filePath =
                $"{TempFolder}/PlaylistStreamsSummary_{currentDate.ToString("yyyyMMdd")}.csv";

            // Fixes the decimal point as "." so doubles such as 2.5 are not written with a
            // culture's comma, which the database import would misread.
            var defaultNumberFormat = new NumberFormatInfo
            {
                NumberDecimalSeparator = "."
            };

            using (var saveFile = File.Open(filePath, FileMode.Create))
                using (var fileWriter = new StreamWriter(saveFile) { AutoFlush = false })
                {
                    foreach (var p in playlistStreamsSummaries)
                    {
                        //"playlistId|market|Streams56days|Streams28days|Streams14days|Streams7days|
                        //Listeners56days|Listeners28days|Listeners14days|Listeners7days|
                        //StreamsPerListener56days|StreamsPerListener28days|StreamsPerListener14days|StreamsPerListener7days|
                        //StreamsLatest|ListenersLatest|StreamsPerListenerLatest|
                        //StreamDays56days|StreamDays28days|StreamDays14days|StreamDays7days|TotalStreamDays|LatestDate|Updated";
                        var line = string.Join("|", p.PlaylistId, p.Market, p.Streams56days, p.Streams28days, p.Streams14days, p.Streams7days,
                            p.Listeners56days, p.Listeners28days, p.Listeners14days, p.Listeners7days,
                            p.StreamsPerListener56days.ToString(defaultNumberFormat), p.StreamsPerListener28days.ToString(defaultNumberFormat), p.StreamsPerListener14days.ToString(defaultNumberFormat), p.StreamsPerListener7days.ToString(defaultNumberFormat),
                            p.StreamsLatest, p.ListenersLatest, p.StreamsPerListenerLatest.ToString(defaultNumberFormat),
                            p.StreamDays56Days, p.StreamDays28Days, p.StreamDays14Days, p.StreamDays7Days, p.TotalStreamDays,
                            FormatDateForImportFile(p.LatestDate),
                            FormatDateForImportFile(DateTime.UtcNow)
                        );

                        // AutoFlush is off, so lines are buffered and written out when the writer
                        // is disposed at the end of the using block.
                        await fileWriter.WriteLineAsync(line);
                    }
                }

            _logger.Info($"Wrote {playlistStreamsSummaries.Count()} market stream summaries to file: {filePath}");
            return filePath;
        }

        /// <summary>
        /// Produces year-month-day with zero-padded month and day, e.g. month 3 and day 7 become 03
        /// and 07; any time of day is dropped, and Updated uses the UTC date while the file name
        /// uses the local date.
        /// </summary>
        static string FormatDateForImportFile(DateTime currentDate)
        {
            return $"{currentDate.Year}-{currentDate.Month.ToString("D2")}-{currentDate.Day.ToString("D2")}";
        }
    }
}
