/*
 * Imports Spotify chart data for every market that the chart API reports. For each market it
 * handles four charts (regional and viral, daily and weekly), and each chart date not yet recorded
 * is downloaded, enriched with track ISRCs from the Spotify Web API, written to its own
 * pipe-separated CSV and bulk loaded into tblSpotifyCharts. The date is then marked as available.
 * One ConcurrentDictionary of track id to ISRC is shared by all markets and charts during a run,
 * so each track id is requested from Spotify at most once. Row counts from the concurrent loops
 * are summed with Interlocked into a ScheduledTaskDataLog. Errors for a market or a single date
 * are logged and the run continues.
 */
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sentry;
using Sony.Norraro.Core.ResponseCollector;
using Sony.Norraro.Core.SpotifyCharts;
using Sony.Norraro.Core.SpotifyCharts.Api;
using Sony.Norraro.Core.SpotifyCharts.Data;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class FetchSpotifyCharts : IScheduledTask
    {

        public FetchSpotifyCharts(SpotifyChartsManager spotifyChartsManager,
            ErrorLoggingManager errorLoggingManager,
            SpotifyChartsApi spotifyChartsApi,
            SpotifyWebApi spotifyWebApi,
            ResponseCollector responseCollector)
        {
            _logger = LogManager.GetLogger("FetchSpotifyCharts");
            _spotifyChartsManager = spotifyChartsManager;
            _errorLoggingManager = errorLoggingManager;
            _spotifyChartsApi = spotifyChartsApi;
            _logger = LogManager.GetLogger("FetchSpotifyCharts");
            _responseCollector = responseCollector;
            _spotifyWebApi = spotifyWebApi;
        }



        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // Sentry is initialized for the length of the run and disposed when the using block
            // ends.
            using (SentrySdk.Init("https://SENTRY_PUBLIC_KEY@sentry.example/11"))
            {
                var taskLog = new ScheduledTaskLog();
                // The data log records the start time and the parent log id now; Finished and Rows
                // are filled in after every market is done.
                var dataLog = new ScheduledTaskDataLog("SpotifyChart", DateTimeOffset.UtcNow, scheduledTaskLogId);

                _logger.Info("Fetching");
                
                PrintChartsHeading();
                // Each chart's CSV is created inside this directory, and FileMode.Create cannot
                // create missing folders.
                if (!Directory.Exists(FileDirectory))
                {
                    Directory.CreateDirectory(FileDirectory);
                }

                var markets = await _spotifyChartsApi.GetMarketsAsync();
                _logger.Log(LogLevel.Info, $"Markets amount: {markets.Count()}.");
                var idToIsrc = new ConcurrentDictionary<string, string>();
                var importedRows = 0;
                // The four charts of one market run one after another. An exception that escapes
                // SaveSpotifyChartAsync, such as from the date lookup, skips that market's
                // remaining chart types but not other markets.
                await markets.ForEachAsync(5, async (market) =>
                {
                    try
                    {
                        var res1 = await SaveSpotifyChartAsync(SpotifyChartsListType.Regional, market, SpotifyChartsTimeWindow.Daily, idToIsrc);

                        // Interlocked is needed because several market callbacks may add to the
                        // shared importedRows at the same time.
                        Interlocked.Add(ref importedRows, res1);

                        var res2 = await SaveSpotifyChartAsync(SpotifyChartsListType.Regional, market, SpotifyChartsTimeWindow.Weekly, idToIsrc);

                        Interlocked.Add(ref importedRows, res2);

                        var res3 = await SaveSpotifyChartAsync(SpotifyChartsListType.Viral, market, SpotifyChartsTimeWindow.Weekly, idToIsrc);

                        Interlocked.Add(ref importedRows, res3);

                        var res4 = await SaveSpotifyChartAsync(SpotifyChartsListType.Viral, market, SpotifyChartsTimeWindow.Daily, idToIsrc);

                        Interlocked.Add(ref importedRows, res4);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, $"Market: {market}");
                        _errorLoggingManager.LogError(e);
                    }
                });
                dataLog.Finished = DateTimeOffset.UtcNow;
                dataLog.Rows = importedRows;
                // The collected response file is uploaded only when the API returned at least one
                // market.
                if (markets.Count() > 0)
                {
                    _responseCollector.UploadFile("ResponseData/ChartsResponse.json", nameof(FetchSpotifyCharts));
                }
                
                taskLog.DataLogs.Add(dataLog);
                return taskLog;
            }
        }

        private async Task<int> SaveSpotifyChartAsync(SpotifyChartsListType listType, string market, SpotifyChartsTimeWindow timeWindow, ConcurrentDictionary<string, string> idToIsrc)
        {
            var importedRows = 0;

            // The result maps each chart date not yet saved to a string value; both are passed to
            // the chart download below.
            var datesWithDates = await GetAvailableChartDatesSinceLastUpdateAsync(listType, market, timeWindow);

            // An empty result means every date offered by the API is already recorded, so this
            // chart type returns 0 rows.
            if (!datesWithDates.Any())
            {
                _logger.Debug(timeWindow + " \"" + listType + "\" for " + market + " already up to date.");
                return importedRows;
            }

            // The callbacks update the local importedRows through Interlocked for the same reason
            // as in ExecuteAsync.
            await datesWithDates.ForEachAsync(2, async (dateWithDateKey) =>
            {
                try
                {
                    _logger.Debug("Getting " + timeWindow + " " + listType + " chart for \"" + market + "\" (" + dateWithDateKey.Value + ").");

                    var chartData = await _spotifyChartsApi.GetChartDataFromCsvAsync(listType, market, dateWithDateKey.Value, dateWithDateKey.Key, timeWindow);

                    if (chartData != null)
                    {
                        _logger.Log(LogLevel.Info, $"ChartItems count: {chartData.ChartItems.Count()}.");
                        // ISRCs must be in the cache before SaveChartDataAsync writes the CSV,
                        // because the writer only reads from idToIsrc.
                        await LoadIsrcForTracks(chartData, idToIsrc);
                        await SaveChartDataAsync(chartData, idToIsrc);
                        // The date is recorded only after the load has finished, so a date whose
                        // save throws is not marked as available by this run.
                        await _spotifyChartsManager.SetAvailableChartAsync(market, dateWithDateKey.Key, listType, timeWindow, _versionNumber);
                        _logger.Info("Chart saved.");
                    }
                    else
                    {
                        _logger.Info("No chart available.");
                    }

                    // Rows are counted only when chart data was returned and no step above threw;
                    // a null chart contributes nothing.
                    var rows = chartData?.ChartItems?.Count;

                    if (rows != null)
                    {
                        Interlocked.Add(ref importedRows, (int)rows);
                    }
                }
                catch (Exception error)
                {
                    _errorLoggingManager.LogError(error);
                    _logger.Error(error, "Error in: " + listType + " for " + market);
                }
                return;
            });
            return importedRows;
        }

        private async Task LoadIsrcForTracks(ChartDataSaveInformation chartData, ConcurrentDictionary<string, string> idToIsrc)
        {
            // Only non-null track ids that are not yet cached are requested, each once; for ids
            // [a, b, a, null] with a already cached, only [b] is fetched.
            var trackIdsToFind = chartData.ChartItems.Select(i => i.TrackId).FilterNull().Where(i => !idToIsrc.ContainsKey(i)).Distinct().ToList();

            if (trackIdsToFind.Any())
            {
                var tracksFromSpotify = await _spotifyWebApi.GetAllTracksAsync(trackIdsToFind);
                // TryAdd keeps the first value stored for an id. A track without external_ids is
                // stored with a null ISRC, so it is not requested again later in the run.
                tracksFromSpotify.ToList().ForEach(i => idToIsrc.TryAdd(i.id, i.external_ids?.isrc));
            }
        }

        private async Task SaveChartDataAsync(ChartDataSaveInformation chartData, ConcurrentDictionary<string, string> idToIsrc)
        {
            // The name includes market, date, time window and list type, so charts processed at
            // the same time write to different files. The sv-se short date format puts year, month
            // and day in that order.
            var filename = $"SpotifyCharts-{chartData.Market}-{chartData.Date.ToString("d", CultureInfo.GetCultureInfo("sv-se"))}-{chartData.ChartsTimeWindow}-{chartData.ChartsListType}.csv";
            var filePath = Path.Combine(FileDirectory, filename); ;
            await SaveTracksToCsvAsync(filePath, chartData, idToIsrc);
            await BulkAddChartDataAsync(filePath);
            // The file is deleted only after a successful load; on failure it stays and is
            // overwritten the next time the same chart is saved.
            File.Delete(filePath);
        }

        private async Task<Dictionary<DateTime, string>> GetAvailableChartDatesSinceLastUpdateAsync(SpotifyChartsListType chartListType, string market, SpotifyChartsTimeWindow timeWindowType)
        {
            var chartDates = await _spotifyChartsManager.GetChartDatesAsync(market, chartListType, timeWindowType);
            var savedDates = chartDates;

            // Of the dates the API offers since the last update, only those not already in the
            // stored chart dates are kept, with their values.
            return (await _spotifyChartsApi.GetAvailableChartDatesSinceLastUpdateAsync(chartListType, market, timeWindowType))
                .Where(d => !savedDates.Contains(d.Key)).ToDictionary(k => k.Key, v => v.Value);
        }

        private async Task SaveTracksToCsvAsync(string filePath, ChartDataSaveInformation saveInformation, ConcurrentDictionary<string, string> idToIsrc)
        {
            using (var saveFile = File.Open(filePath, FileMode.Create))
            using (var fileWriter = new StreamWriter(saveFile, Encoding.UTF8))
            {
                // ItemIndex pairs each chart item with its zero-based index, which becomes the
                // Position below, so the first item gets position 1.
                foreach (var item in saveInformation.ChartItems.ItemIndex())
                {
                    var entity = item.Item;

                    string isrc = null;
                    // A missing TrackId leaves isrc null, and an unknown or null cached ISRC
                    // becomes an empty string; string.Join writes both as an empty field.
                    if (entity.TrackId != null)
                    {
                        isrc = idToIsrc.GetValueOrDefault(entity.TrackId) ?? string.Empty;
                    }

                    string songname = null;
                    if (!string.IsNullOrWhiteSpace(entity.TrackName))
                    {
                        // Names are wrapped in double quotes to match the loader's
                        // FieldQuotationCharacter, so a pipe inside a name stays in one field.
                        songname = "\"" + entity.TrackName + "\"";
                    }

                    string artistname = null;
                    if (!string.IsNullOrWhiteSpace(entity.ArtistName))
                    {
                        artistname = "\"" + entity.ArtistName + "\"";
                    }

                    // The 23 fields follow the tblSpotifyCharts column order. Columns this task
                    // does not compute are left empty, and the two enums are written as their
                    // numeric values.
                    var csvLine = string.Join("|",
                        string.Empty, // Id
                        saveInformation.Market, // Market
                        saveInformation.Date.ToString("d", CultureInfo.GetCultureInfo("sv-se")), // Date
                        item.Index + 1, // Position
                        string.Empty, // Lastday_Position
                        entity.TrackUrl, // Link
                        songname, // Songname
                        artistname, // Artistname
                        string.Empty, // Position_change
                        string.Empty, // Movement
                        entity.NumberOfStreams, // Streams
                        string.Empty, // Days_on_chart
                        string.Empty, // Rank_change
                        string.Empty, // Top_1
                        string.Empty, // Top_5
                        string.Empty, // Top_10
                        string.Empty, // Top_50
                        string.Empty, // Top_100
                        string.Empty, // Top_200
                        string.Empty, // Spotify_Track_Id
                        isrc, // Isrc
                        Convert.ToInt32(saveInformation.ChartsListType), // RegionalOrViral
                        Convert.ToInt32(saveInformation.ChartsTimeWindow) // DailyOrWeekly
                    );

                    await fileWriter.WriteLineAsync(csvLine);

                }
            }

        }

        private async Task BulkAddChartDataAsync(string filePath)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // Replace overwrites existing rows that share a unique key, so loading a chart
                // again updates its rows instead of failing. utf8mb4 keeps characters outside the
                // three-byte UTF-8 range intact in names.
                var bl = new MySqlBulkLoader(conn)
                {
                    Local = true,
                    FileName = filePath,
                    TableName = "tblSpotifyCharts",
                    FieldTerminator = "|",
                    LineTerminator = Environment.NewLine,
                    ConflictOption = MySqlBulkLoaderConflictOption.Replace,
                    CharacterSet = "utf8mb4",
                    FieldQuotationCharacter = '"',
                };

                await bl.LoadAsync();
            }
        }

        /// <summary>
        /// Writes a fixed banner to the console at the start of each run.
        /// </summary>
        private void PrintChartsHeading()
        {
            Console.WriteLine("╔═════╗ ╔═╗  ╔═╗ ╔═════╗ ╔═════╗ ╔═════╗ ╔═════╗");
            Console.WriteLine("║ ╔═══╝ ║ ║  ║ ║ ║ ╔═╗ ║ ║ ╔═╗ ║ ╚═╗ ╔═╝ ║ ╔═══╝");
            Console.WriteLine("║ ║     ║ ║  ║ ║ ║ ║ ║ ║ ║ ╚═╝ ║   ║ ║   ║ ║");
            Console.WriteLine("║ ║     ║ ╚══╝ ║ ║ ╚═╝ ║ ║   ╔═╝   ║ ║   ║ ╚═══╗");
            Console.WriteLine("║ ║     ║ ╔══╗ ║ ║ ╔═╗ ║ ║   ╚═╗   ║ ║   ╚═══╗ ║");
            Console.WriteLine("║ ║     ║ ║  ║ ║ ║ ║ ║ ║ ║ ╔═╗ ║   ║ ║       ║ ║");
            Console.WriteLine("║ ╚═══╗ ║ ║  ║ ║ ║ ║ ║ ║ ║ ║ ║ ║   ║ ║   ╔═══╝ ║");
            Console.WriteLine("╚═════╝ ╚═╝  ╚═╝ ╚═╝ ╚═╝ ╚═╝ ╚═╝   ╚═╝   ╚═════╝");
        }

        private readonly SpotifyChartsManager _spotifyChartsManager;
        private readonly ErrorLoggingManager _errorLoggingManager;
        private readonly SpotifyChartsApi _spotifyChartsApi;
        private readonly SpotifyWebApi _spotifyWebApi;
        private readonly ResponseCollector _responseCollector;
        private readonly Logger _logger;

        private const string FileDirectory = @"spotifycharts\";
        /// <summary>
        /// This version number is passed to SetAvailableChartAsync with every chart date that gets
        /// recorded.
        /// </summary>
        private readonly int _versionNumber = 1;
    }
}
