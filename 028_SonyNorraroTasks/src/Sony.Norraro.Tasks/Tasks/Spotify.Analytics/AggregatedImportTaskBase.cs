/*
 * Shared plumbing for scheduled tasks that import daily aggregated Spotify streaming report files.
 * GetFilesToImport lists a day's files and keeps only version 2 files of the requested types. It
 * also drops any file already recorded for that date. A subclass then fetches each file into the
 * local temp folder with DownloadFileAsync and streams its records out with ReadNJsonData. It
 * finally calls MarkAsProcessed so later runs skip that file. Subclasses supply ExecuteAsync and
 * must create the temp folder before downloading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using NodaTime;
using NodaTime.Serialization.JsonNet;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.SpotifyAnalytics;
using Sony.Norraro.SpotifyAnalytics.Data;
using Sony.Norraro.SpotifyAnalytics.Models;

namespace Sony.Norraro.Tasks.Tasks.Spotify.Analytics
{
    public abstract class AggregatedImportTaskBase : IScheduledTask
    {
        private readonly SpotifyStreamingAggregatedReportApi _aggregatedReportApi;
        private readonly ILogger _logger;

        /// <summary>
        /// Relative path, so it resolves against the process's working directory; both the download
        /// path and the subclass's directory check use it.
        /// </summary>
        protected const string TempFolder = "spotifyanalytics";

        protected AggregatedImportTaskBase(SpotifyStreamingAggregatedReportApi aggregatedReportApi)
        {
            _aggregatedReportApi = aggregatedReportApi;
            // All three classes here log under this same NLog logger name, so their output appears
            // together.
            _logger = LogManager.GetLogger("SpotifyStreamingAggregatedReportApi");
        }

        public abstract Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId);

        /// <summary>
        /// Writes one row keyed by date, country, distributor, file type and version.
        /// GetFilesToImport matches on exactly these fields, so calling this only after a file's
        /// data is stored means a failed import is picked up again on the next run.
        /// </summary>
        protected static void MarkAsProcessed(DateTime date, SpotifyS3File trackFile)
        {
            PetaPoco.Business.PetaPocoRepository.Instance.Insert(new SpotifyAnalyticsAggregatedDate
            {
                Date = date,
                CountryCode = trackFile.Country,
                DistributerId = trackFile.DistributorId,
                FileType = trackFile.FileType,
                Version = trackFile.Version
            });
        }

        protected IEnumerable<T> ReadNJsonData<T>(string localPath, int trackFileDistributorId) where T : IAggregatedStreamFormat
        {
            // The NodaTime converters let record fields of NodaTime types deserialize from JSON,
            // resolving time zones through the BCL provider.
            var serializer = new Newtonsoft.Json.JsonSerializer().ConfigureForNodaTime(DateTimeZoneProviders.Bcl);

            using (var stream = File.OpenRead(localPath))
            using (var reader = new Newtonsoft.Json.JsonTextReader(new StreamReader(stream)) {SupportMultipleContent = true})
            {
                // Read advances to the start of the next record and Deserialize consumes that
                // record whole; the loop ends when Read finds no more tokens. Because this is an
                // iterator, the file stays open until the caller finishes or disposes the
                // enumeration.
                while (reader.Read())
                {
                    var data = serializer.Deserialize<T>(reader);
                    // Each record's distributor is overwritten with the one from the file's
                    // metadata.
                    data.DistributerId = trackFileDistributorId;

                    yield return data;
                }
            }
        }

        protected async Task<List<SpotifyS3File>> GetFilesToImport(DateTime date, List<SpotifyS3FileType> supportedFileTypes)
        {
            IEnumerable<SpotifyS3File> availableFilesForDay = await _aggregatedReportApi.GetFilesAsync(date);
            availableFilesForDay = availableFilesForDay.Where(p => p.Version == 2 && supportedFileTypes.Contains(p.FileType));

            // Fetches every row marked for the date, then excludes files that match one of them on
            // all four key fields. For example, if SE and NO files exist and only SE was marked,
            // only NO is returned.
            var alreadyImportedFiles = PetaPoco.Business.PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyAnalyticsAggregatedDate>("WHERE date=@0", date);
            return availableFilesForDay.Where(p =>
                !alreadyImportedFiles.Any(a => a.CountryCode == p.Country && a.DistributerId == p.DistributorId && a.FileType == p.FileType && a.Version == p.Version)
            ).ToList();
        }

        protected async Task<string> DownloadFileAsync(SpotifyS3File playlistFile)
        {
            _logger.Debug($"Downloading {playlistFile.FilePath}");
            // With this pattern, a file dated 2019-05-03 14:07:09 gives "2019-03-5--14-07-09".
            // Combined with distributor, country, version and file type, files that differ in any
            // of these fields get separate local names.
            var dateString = playlistFile.Date.ToString("yyyy-dd-M--HH-mm-ss", CultureInfo.GetCultureInfo("sv-SE"));
            var localPath = $"{TempFolder}/track-{dateString}-{playlistFile.DistributorId}-{playlistFile.Country}-{playlistFile.Version}-{playlistFile.FileType}.ndjson";

            await _aggregatedReportApi.DownloadToFileAsync(localPath, playlistFile.FilePath);
            return localPath;
        }
    }
}
