/*
 * Downloads aggregated streaming report files day by day, bulk loads their newline-delimited JSON
 * records into MySQL, and records each imported file so later runs skip it. ExecuteAsync walks the
 * dates one at a time and asks the report API for each date's files. It drops files whose type is
 * not supported or which already have a processed marker, then downloads, parses with
 * ReadNJsonData, bulk inserts and marks each remaining file. If any container-stream rows were
 * loaded, SetContainerStreamsSummaryAsync then recomputes per-playlist summaries.
 */
using MoreLinq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using PetaPoco.Business;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Data.Streams;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.AppleMusic.Streams;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    /// <summary>
    /// More information: http://analytics.ampsuite.itunes.apple.com/api/v1/help
    /// </summary>
    public class UpdateAppleMusicAnalyticsAggregatedTask : IScheduledTask
    {
        private readonly AppleMusicStreamingAggregatedReportApi _aggregatedReportApi;
        private readonly AppleMusicPlaylistManager _appleMusicPlaylistManager;
        private readonly AppleMusicStreamsManager _appleMusicStreamsManager;
        private readonly NLog.Logger _logger;

        /// <summary>
        /// Relative path, so it resolves against the process's current working directory and
        /// downloaded files land there.
        /// </summary>
        private const string dataFileFolderName = "appleMusicAnalytics";

        public UpdateAppleMusicAnalyticsAggregatedTask(AppleMusicStreamingAggregatedReportApi aggregatedReportApi,
            AppleMusicPlaylistManager appleMusicPlaylistManager, AppleMusicStreamsManager appleMusicStreamsManager)
        {
            _aggregatedReportApi = aggregatedReportApi;
            _appleMusicPlaylistManager = appleMusicPlaylistManager;
            _appleMusicStreamsManager = appleMusicStreamsManager;
            _logger = NLog.LogManager.GetLogger(nameof(UpdateAppleMusicAnalyticsAggregatedTask));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            ScheduledTaskLog taskLog = new ScheduledTaskLog();

            // The folder must exist before DownloadToFileAsync writes into it.
            if (!Directory.Exists(dataFileFolderName))
            {
                Directory.CreateDirectory(dataFileFolderName);
            }

            DateTime launch = new DateTime(2016, 4, 27);
            DateTime yesterday = DateTime.Today;
            // The filter below only lets through files whose type is in this list.
            var supportedFileTypes = new List<AppleS3FileType>
            {
                 AppleS3FileType.ContainerStream
            };

            // The range is reversed before iterating, and ForEachAsync with degree 1 handles the
            // dates one after another.
            var datesToImport = (launch.GetDateRangeTo(yesterday)).Reverse();

            // Written inside the per-file lambdas and read only after both loops have finished.
            // Only the container-stream branch sets it, and only when that file yielded at least
            // one row.
            bool shouldCalculate = false;
            await datesToImport.ForEachAsync(1, async date =>
                {

                    var files = await _aggregatedReportApi.GetFilesAsync(date);
                    // A file is skipped when a stored marker for this date matches it on country,
                    // distributor, vendor and file type. The file's Version is not part of the
                    // match.
                    var alreadyImportedFiles = PetaPocoRepository.Instance.Fetch<AppleMusicAnalyticsAggregatedDate>("WHERE date=@0", date);
                    var filteredFiles = files.Where(p => supportedFileTypes.Contains(p.FileType))
                    .Where(p=> !alreadyImportedFiles.Any(a=> a.CountryCode==p.Country && a.DistributerId == p.DistributorId && a.VendorId==p.VendorId && a.FileType==p.FileType))
                    .ToList();

                    _logger.Debug($"Found {filteredFiles.Count} for {date.ToShortDateString()}");
                    // Degree 1 means files for a date are downloaded and imported sequentially.
                    await filteredFiles.ForEachAsync(1, async trackFile =>
                     {
                         // Any failure is logged and the loop moves on to the next file. No marker
                         // is written in that case, so the file is picked up again on a later run.
                         // The local file is also left in place.
                         try
                         {
                             _logger.Debug($"Downloading {trackFile.FilePath}");

                             var timestamp = trackFile.Date.ToString("yyyy-dd-M--HH-mm-ss");
                             // Distributor, vendor, country, version and type are all in the name,
                             // so different files of the same day get distinct local paths.
                             string localPath = $"{dataFileFolderName}/track-{timestamp}-{trackFile.DistributorId}-{trackFile.VendorId}-{trackFile.Country}-{trackFile.Version}-{trackFile.FileType}.ndjson";
                             await _aggregatedReportApi.DownloadToFileAsync(localPath, trackFile.FilePath);

                             if (trackFile.FileType == AppleS3FileType.Demographics)
                             {
                                 _logger.Debug($"Reading demographics from {trackFile.FilePath}");
                                 var demographics = ReadNJsonData<AppleMusicTrackDemographic>(localPath, trackFile.DistributorId);
                                 _logger.Debug($"Importing demographics from {trackFile.FilePath}");
                                 // MySqlBulkLoaderConflictOption.Ignore makes MySQL's bulk load
                                 // keep existing rows on a duplicate key rather than overwrite
                                 // them. Re-importing the same data therefore adds no duplicates.
                                 PetaPocoRepository.Instance.ImportBulkFileLoader(demographics, MySqlBulkLoaderConflictOption.Ignore);
                                 _logger.Debug($"Done importing demographicsfrom {trackFile.FilePath}");
                                 // The marker is written only after the import call has returned
                                 // without throwing.
                                 MarkAsProcessed(date, trackFile);
                             }
                             else if (trackFile.FileType == AppleS3FileType.Track)
                             {
                                 _logger.Debug($"Reading tracks from {trackFile.FilePath}");
                                 var tracks = ReadNJsonData<AppleMusicTrackStream>(localPath, trackFile.DistributorId);
                                 _logger.Debug($"Importing tracks from {trackFile.FilePath}");
                                 var batchIndex = 1;
                                 // Loads rows in chunks of at most 100,000. For example, 250,000
                                 // rows become three loads of 100,000, 100,000 and 50,000.
                                 foreach (var item in tracks.Batch(100000))
                                 {
                                     PetaPocoRepository.Instance.ImportBulkFileLoader(item, MySqlBulkLoaderConflictOption.Ignore);
                                     _logger.Debug($"Done import track batch {batchIndex} from {trackFile.FilePath}");
                                     batchIndex++;
                                 }
                                 MarkAsProcessed(date, trackFile);
                             }
                             else if (trackFile.FileType == AppleS3FileType.TrackContainer)
                             {
                                 _logger.Debug($"Reading track-container streams from {trackFile.FilePath}");
                                 var trackContainers = ReadNJsonData<AppleMusicTrackContainerStream>(localPath, trackFile.DistributorId);
                                 _logger.Debug($"Importing track-container streams from {trackFile.FilePath}");
                                 PetaPocoRepository.Instance.ImportBulkFileLoader(trackContainers, MySqlBulkLoaderConflictOption.Ignore);
                                 _logger.Debug($"Done importing track-container streams from {trackFile.FilePath}");
                                 MarkAsProcessed(date, trackFile);
                             }
                             else if (trackFile.FileType == AppleS3FileType.ContainerStream)
                             {
                                 _logger.Debug($"Reading container streams from {trackFile.FilePath}");
                                 var containers = ReadNJsonData<AppleMusicContainerStream>(localPath, trackFile.DistributorId);
                                 _logger.Debug($"Importing container streams from {trackFile.FilePath}");
                                 PetaPocoRepository.Instance.ImportBulkFileLoader(containers, MySqlBulkLoaderConflictOption.Ignore);
                                 _logger.Debug($"Done importing container streams from {trackFile.FilePath}");
                                 // Only non-empty container data triggers the summary
                                 // recalculation after the loops.
                                 if (containers != null && containers.Any())
                                 {
                                     shouldCalculate = true;
                                 }
                                 MarkAsProcessed(date, trackFile);
                             }
                             // Reached only when download, parse and import all succeeded.
                             File.Delete(localPath);
                         }
                         catch (Exception ex)
                         {
                             _logger.Error(ex);
                         }
                     });
                 });

            if (shouldCalculate)
            {
                await SetContainerStreamsSummaryAsync();
            }

            return taskLog;
        }

        /// <summary>
        /// Stores one marker row keyed by the four fields that the filter in ExecuteAsync compares.
        /// It uses the date being iterated rather than the file's own Date.
        /// </summary>
        private static void MarkAsProcessed(DateTime date, AppleMusicAggregatedS3File trackFile)
        {
            PetaPocoRepository.Instance.Insert(new AppleMusicAnalyticsAggregatedDate()
            {
                Date = date,
                CountryCode = trackFile.Country,
                VendorId = trackFile.VendorId,
                DistributerId = trackFile.DistributorId,
                FileType = trackFile.FileType
            });
        }

        /// <summary>
        /// Reads a file of consecutive top-level JSON values. SupportMultipleContent lets the
        /// reader continue past the first value. Each Read advances to the next value, and
        /// Deserialize consumes it into T. A record that fails to deserialize is logged and left
        /// out, while reading continues. Every item's DistributerId is overwritten with the
        /// distributor of the file it came from.
        /// </summary>
        private List<T> ReadNJsonData<T>(String localPath, int trackFileDistributorId) where T : class, IAggregatedStreamFormat
        {
            var data = new List<T>();
            JsonSerializer serializer = new JsonSerializer();

            using (FileStream s = File.OpenRead(localPath))
            using (var reader = new JsonTextReader(new StreamReader(s)) { SupportMultipleContent = true })
            {
                while (reader.Read())
                {
                    try
                    {
                        var item = serializer.Deserialize<T>(reader);
                        item.DistributerId = trackFileDistributorId;
                        data.Add(item);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }

                }
            }
            return data;
        }

        /// <summary>
        /// Recomputes summaries for every playlist the playlist manager returns. Ids are split into
        /// batches of 10, and up to 5 batches are calculated concurrently against the latest day
        /// that has container-stream data. For example, 47 playlists give 5 batches of 10, 10, 10,
        /// 10 and 7. The results are then bulk loaded in one call.
        /// </summary>
        private async Task SetContainerStreamsSummaryAsync()
        {
            _logger.Debug("Begin SetContainerStreamsSummaryAsync");
            var norraroPlaylists = (await _appleMusicPlaylistManager.GetPlaylistsAsync()).Items.Select(p => p.Id).ToList();
            _logger.Debug($"Will calculate container summary for {norraroPlaylists.Count()} containers");
            // ConcurrentBag is used because concurrently running batch lambdas add to it at the
            // same time.
            var allContainerStreamsSummaries = new ConcurrentBag<AppleMusicContainerStreamSummary>();
            var batches = norraroPlaylists.Batch(10).ToList();
            // Looked up once before the batches start, so every batch uses the same day.
            var latestDate = await _appleMusicStreamsManager.GetLatestDayWithAggregatedStreamsDataAsync(AppleS3FileType.ContainerStream);
            // ItemIndex pairs each batch with its position, which the progress line prints.
            await batches.ItemIndex().ForEachAsync(5, async playlistBatch =>
                    {
                        Console.WriteLine($"Calculating for batch {playlistBatch.Index} / {batches.Count}");
                        var csss = await _appleMusicStreamsManager.CalculateAppleMusicContainerStreamsSummariesAsync(playlistBatch.Item, latestDate);
                        csss.ForEach(s => { allContainerStreamsSummaries.Add(s); });
                    });
            
            _logger.Debug("Done calculating container summaries");
            _logger.Debug("Bulk loading to db...");
            // Replace, unlike the Ignore used for raw imports, overwrites existing summary rows
            // with the same key, so recalculated values take effect.
            PetaPocoRepository.Instance.ImportBulkFileLoader(allContainerStreamsSummaries, MySqlBulkLoaderConflictOption.Replace);
            _logger.Debug("Done SetContainerStreamsSummaryAsync");
        }
    }
}
