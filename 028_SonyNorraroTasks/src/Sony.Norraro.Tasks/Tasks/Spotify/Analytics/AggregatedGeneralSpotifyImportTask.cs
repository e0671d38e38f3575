/*
 * Imports Spotify aggregated analytics files into MySQL, walking every date from a fixed start
 * date up to today. For each date it asks the base class for files of the listed types and
 * downloads each one into TempFolder. It then reads the file with ReadNJsonData into a model
 * chosen by its file type, bulk loads the rows through PetaPocoRepository, marks the file
 * processed and deletes the local copy. Country summary files are first collapsed into a single
 * StreamDataSummary row, joined with playlist stream counts that are fetched per date and kept in
 * MemoryCache. A failure on one file is logged, and the loop moves on to the next file.
 */
using MoreLinq;
using NLog;
using NodaTime;
using PetaPoco.Business;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyAnalytics.Models;

namespace Sony.Norraro.Tasks.Tasks.Spotify.Analytics
{
    /// <summary>
    /// The base class supplies TempFolder, file lookup, download, reading and processed marking;
    /// this class decides how each file type is shaped and loaded.
    /// </summary>
    public class AggregatedGeneralSpotifyImportTask : AggregatedImportTaskBase
    {
        /// <summary>
        /// Used only to fetch the per-market playlist stream totals that country summary rows are
        /// joined with.
        /// </summary>
        private readonly SpotifyAnalyticsManager _spotifyAnalyticsManager;
        private readonly Logger _logger;

        public AggregatedGeneralSpotifyImportTask(SpotifyStreamingAggregatedReportApi aggregatedReportApi, SpotifyAnalyticsManager spotifyAnalyticsManager) : base(aggregatedReportApi)
        {
            _spotifyAnalyticsManager = spotifyAnalyticsManager;
            // The logger is named after the report API rather than this task, so NLog routes its
            // output under that name.
            _logger = LogManager.GetLogger("SpotifyStreamingAggregatedReportApi");
        }

        public override async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            var taskLog = new ScheduledTaskLog();
            var analyticsStartDate = new DateTime(2018, 3, 21);
            var analyticsEndDate = DateTime.Today;
            // ToList fixes the reversed range once, so the outer loop walks a stable list instead
            // of re-running GetDateRangeTo.
            var orderedDatesBetween = analyticsStartDate.GetDateRangeTo(analyticsEndDate).Reverse().ToList();
            // Downloads are written into TempFolder, so it must exist before the first file;
            // CreateDirectory is skipped when it is already there.
            if (!Directory.Exists(TempFolder)) { Directory.CreateDirectory(TempFolder); }
            // These types are passed to GetFilesToImport to pick which files are fetched for each
            // date.
            var supportedFileTypes = new List<SpotifyS3FileType>() { SpotifyS3FileType.Demographics, SpotifyS3FileType.SaveAndSkips, SpotifyS3FileType.TracksCountrySummary };
            await orderedDatesBetween.ForEachAsync(1, async date =>
            {
                var sonyEntities = await GetFilesToImport(date, supportedFileTypes);
                _logger.Debug($"Found {sonyEntities.Count} files for {date.ToShortDateString()}");
                // Files of type Playlist are dropped here, before any download.
                await sonyEntities.Where(p => p.FileType != SpotifyS3FileType.Playlist).ForEachAsync(1, async trackFile =>
                {
                    // Each file gets its own try, so an exception is logged by the catch below and
                    // the remaining files and dates still run; the failed file is then neither
                    // marked processed nor deleted locally.
                    try
                    {
                        var localPath = await DownloadFileAsync(trackFile);
                        if (trackFile.FileType == SpotifyS3FileType.Tracks)
                        {
                            _logger.Debug("Reading tracks from " + trackFile.FilePath);
                            // OrderBy must read every row before it yields the first one, so the
                            // whole file is held in memory before batching starts; rows go in by
                            // country, report country, date and then ISRC.
                            var tracks = ReadNJsonData<SpotifyTrackStream>(localPath, trackFile.DistributorId).OrderBy(p => p.country_code).ThenBy(p => p.report_country_code).ThenBy(p => p.date).ThenBy(p => p.isrc);
                            var batchIndex = 1;

                            // Batch cuts the sorted rows into chunks; 250000 rows give batches of
                            // 100000, 100000 and 50000, logged as 1, 2 and 3.
                            foreach (var trackBatch in tracks.Batch(100000))
                            {
                                _logger.Debug($"Importing batch {batchIndex} from {trackFile.FilePath}");
                                await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(trackBatch);
                                _logger.Debug($"Done batch {batchIndex} from {trackFile.FilePath}");
                                batchIndex++;
                            }
                            // The file is marked only after every batch has loaded; an exception
                            // in any batch skips the mark.
                            MarkAsProcessed(date, trackFile);
                        }
                        else if (trackFile.FileType == SpotifyS3FileType.Demographics)
                        {
                            // ImportAsync loads in batches of 10000 with the Replace conflict
                            // option.
                            await ImportAsync<SpotifyTrackDemographics>(trackFile, localPath, date,"Demographics");
                        }
                        else if (trackFile.FileType == SpotifyS3FileType.SaveAndSkips)
                        {
                            await ImportAsync<SpotifyTrackSkipSaves>(trackFile, localPath, date, "tracks save/skips");
                        }
                        else if (trackFile.FileType == SpotifyS3FileType.TracksCountrySummary)
                        {
                            _logger.Debug("Reading tracks country summary from " + trackFile.FilePath);
                            var trackCountrySummary = ReadNJsonData<SpotifyTrackAggregatedStreamSummary>(localPath, trackFile.DistributorId);
                            // ToList materializes the rows so the mapper can sum each column over
                            // the same list many times.
                            var newStructure = await MapToOldStreamSummaryStructureAsync(trackFile.Date, trackFile.DistributorId, trackFile.Country, trackCountrySummary.ToList());
                            // With Replace, MySQL overwrites an existing row that has the same
                            // unique key, so re-importing a summary replaces it rather than
                            // failing on a duplicate.
                            await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(new List<StreamDataSummary> { newStructure }, MySql.Data.MySqlClient.MySqlBulkLoaderConflictOption.Replace);
                            MarkAsProcessed(date, trackFile);
                        }
                        else if (trackFile.FileType == SpotifyS3FileType.PlaylistTracks)
                        {
                            _logger.Debug("Reading playlist-track streams from " + trackFile.FilePath);
                            var villainPlaylistTrackStreams = ReadNJsonData<SpotifyPlaylistTrackAggregatedStream>(localPath, trackFile.DistributorId);
                            _logger.Debug("Importing playlist-track streams from " + trackFile.FilePath);
                            // This branch loads the whole sequence in one synchronous call and
                            // passes no conflict option, so the repository's default handling
                            // applies.
                            PetaPocoRepository.Instance.ImportBulkFileLoader(villainPlaylistTrackStreams);
                            _logger.Debug("Done importing playlist-track streams from " + trackFile.FilePath);
                            MarkAsProcessed(date, trackFile);
                        }
                        else if (trackFile.FileType == SpotifyS3FileType.TrackListenerSummary)
                        {
                            _logger.Debug("Reading listener summary for track streams from " + trackFile.FilePath);
                            var villainPlaylistTrackListenerSummary = ReadNJsonData<SpotifyTrackListenerSummary>(localPath, trackFile.DistributorId);
                            _logger.Debug("Importing listener summary for track streams from " + trackFile.FilePath);
                            PetaPocoRepository.Instance.ImportBulkFileLoader(villainPlaylistTrackListenerSummary);
                            _logger.Debug("Done importing listener summary for track streams from " + trackFile.FilePath);
                            MarkAsProcessed(date, trackFile);
                        }
                        else if (trackFile.FileType == SpotifyS3FileType.PlaylistTrackListenerSummary)
                        {
                            _logger.Debug("Reading listener summary for playlist-track streams from " + trackFile.FilePath);
                            var villainPlaylistTrackListenerSummary = ReadNJsonData<SpotifyPlaylistTrackListenerSummary>(localPath, trackFile.DistributorId);
                            _logger.Debug("Importing listener summary for playlist-track streams from " + trackFile.FilePath);
                            PetaPocoRepository.Instance.ImportBulkFileLoader(villainPlaylistTrackListenerSummary);
                            _logger.Debug("Done importing listener summary for playlist-track streams from " + trackFile.FilePath);
                            MarkAsProcessed(date, trackFile);
                        }
                        else if (trackFile.FileType == SpotifyS3FileType.PlaylistListenerSummary)
                        {
                            _logger.Debug("Reading listener summary for playlist streams from " + trackFile.FilePath);
                            var villainPlaylistTrackListenerSummary = ReadNJsonData<SpotifyPlaylistListenerSummary>(localPath, trackFile.DistributorId);
                            _logger.Debug("Importinglistener summary for playlist streams from " + trackFile.FilePath);
                            PetaPocoRepository.Instance.ImportBulkFileLoader(villainPlaylistTrackListenerSummary);
                            _logger.Debug("Done importing listener summary for playlist streams from " + trackFile.FilePath);
                            MarkAsProcessed(date, trackFile);
                        }
                        // Reached only when a branch finished without throwing; a file whose type
                        // matches no branch is downloaded and deleted without being imported or
                        // marked.
                        File.Delete(localPath);
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and swallowed, which keeps the date loop going.
                        _logger.Error(ex);
                    }
                });
            });
            // The log returned is the one built at the start; per-file errors go only to NLog.
            return taskLog;
        }

        /// <summary>
        /// Collapses all summary rows of one file into one StreamDataSummary by summing each
        /// column; the UniqueUsers breakdowns other than playlist are set to -1 instead of being
        /// computed. For example, rows with streams 10 and 5 and listeners 4 and 3 give
        /// TotalStreams 15 and UniqueUsers 7.
        /// </summary>
        private async Task<StreamDataSummary> MapToOldStreamSummaryStructureAsync(DateTime trackFileDate, int trackFileDistributorId, string trackFileCountry, List<SpotifyTrackAggregatedStreamSummary> summary)
        {
            var localPlaylistStreams = await GetLocalPlaylistStreamsDataAsync(trackFileDate);
            // A playlist row must match both the distributor id and the market; with no match the
            // result is null and both playlist stream fields become 0.
            var totalListStreams = localPlaylistStreams.FirstOrDefault(p => p.AccountId == trackFileDistributorId && p.Market == trackFileCountry);

            return new StreamDataSummary()
            {
                AccountId = trackFileDistributorId,
                Date = trackFileDate,
                Market = trackFileCountry,
                DeviceDesktopStreams = summary.Sum(s => s.device_type_personal_computer),
                DeviceMobileStreams = summary.Sum(s => s.device_type_cell_phone),
                DeviceTabletStreams = summary.Sum(s => s.device_type_tablet),
                OSAndroidStreams = summary.Sum(s => s.device_os_android),
                OSMacOSStreams = summary.Sum(s => s.device_os_mac),
                OSOtherStreams = summary.Sum(s => s.device_os_other),
                OSWindowsStreams = summary.Sum(s => s.device_os_windows),
                OSiOSStreams = summary.Sum(s => s.device_os_ios),
                SourceAlbum = summary.Sum(s => s.source_album),
                SourceArtist = summary.Sum(s => s.source_artist),
                SourceCollection = summary.Sum(s => s.source_collection),
                SourceOther = summary.Sum(s => s.source_other),
                SourcePlaylist = summary.Sum(s => s.source_others_playlist),
                SourceSearch = summary.Sum(s => s.source_search),
                StreamsFromLocalSonyPlaylists = totalListStreams?.LocalListStreams ?? 0,
                StreamsFromSonyPlaylists = totalListStreams?.TotalListStreams ?? 0,
                TotalStreams = summary.Sum(s => s.streams),
                UniqueUsers = summary.Sum(s => s.listeners),
                UniqueUsersDeviceDesktop = -1,
                UniqueUsersDeviceMobile = -1,
                UniqueUsersDeviceTablet = -1,
                UniqueUsersSourceAlbum = -1,
                UniqueUsersSourceArtist = -1,
                UniqueUsersSourceCollection = -1,
                UniqueUsersSourceOther = -1,
                UniqueUsersSourceSearch = -1,
                UniqueUsersSourcePlaylist = summary.Sum(s => s.listeners_source_others_playlist)
            };
        }

        /// <summary>
        /// Returns the playlist stream summaries for a date, querying the manager only when
        /// MemoryCache has no list under the date's key, so the files of the same date share one
        /// query.
        /// </summary>
        private async Task<List<MarketPlaylistCategoryStreamSummary>> GetLocalPlaylistStreamsDataAsync(DateTime summaryDate)
        {
            // The key uses DateTime's default ToString, which includes the time and follows the
            // current culture; the same date within one run gives the same key.
            var cacheKey = $"UpdateSpotifyAnalyticsAggregatedTask-{summaryDate}";
            // The as cast turns a missing entry, or one of another type, into null, which triggers
            // a fresh query.
            var playlistStreamsData = MemoryCache.Default.Get(cacheKey) as List<MarketPlaylistCategoryStreamSummary>;
            if (playlistStreamsData == null)
            {
                playlistStreamsData = await _spotifyAnalyticsManager.GetMarketPlaylistStreamsAsync(summaryDate, 1);
                // A default CacheItemPolicy sets no expiration, so the entry stays until the
                // process ends or the cache trims it under memory pressure, and later runs in the
                // same process reuse it.
                MemoryCache.Default.Set(cacheKey, playlistStreamsData, new CacheItemPolicy { Priority = CacheItemPriority.Default });
            }
            return playlistStreamsData;
        }

       /// <summary>
       /// Reads one file into T, loads it in batches of 10000 with Replace, and marks the file
       /// processed after the last batch; an exception propagates to the caller's catch, so the
       /// file is not marked.
       /// </summary>
       private async Task ImportAsync<T>(SpotifyS3File trackFile, string localPath, DateTime date, string typeName) where T : Contracts.Abstractions.IAggregatedStreamFormat
        {
            _logger.Debug($"Reading {typeName} from {trackFile.FilePath}");
            var data = ReadNJsonData<T>(localPath, trackFile.DistributorId);
            _logger.Debug($"Importing {typeName} from {trackFile.FilePath}");
            // ToList materializes the batches so their count is known for the progress messages;
            // 25000 rows give three batches of 10000, 10000 and 5000.
            List<IEnumerable<T>> batches = data.Batch(10000).ToList();

            await batches.ItemIndex().ForEachAsync(1, async batch =>
            {
                _logger.Debug($"Importing {typeName} batch {batch.Index} of {batches.Count} from {trackFile.FilePath}");
                // Replace overwrites rows with the same unique key, so loading a file again
                // updates its rows instead of failing on duplicates.
                await PetaPocoRepository.Instance.ImportBulkFileLoaderAsync(batch.Item, MySql.Data.MySqlClient.MySqlBulkLoaderConflictOption.Replace);
                _logger.Debug($"Done {typeName} batch {batch.Index} from {trackFile.FilePath}");
            });
            _logger.Debug($"Done importing {typeName} from {trackFile.FilePath}");
            MarkAsProcessed(date, trackFile);
        }
    }
}
