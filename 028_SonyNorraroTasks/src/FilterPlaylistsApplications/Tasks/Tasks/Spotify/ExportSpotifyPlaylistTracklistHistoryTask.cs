/*
 * Exports stored Spotify playlist tracklists to S3, one gzipped semicolon-separated CSV per day,
 * for each day from a fixed start date through yesterday that is not yet recorded in
 * tblPlaylistHistoryExport. ExecuteAsync handles the days in turn. For each day,
 * GetPlaylistHistoryDataAsync collects the playlist IDs from the manager and the ordered track IDs
 * per playlist from the database. WriteToDiskAsync then writes the CSV and gzips it through
 * CompressFileAsync, UploadFileAsync sends the .gz, and SetDateAsExportedAsync records the day.
 * Intermediate files go in a folder relative to the working directory, and music service ID 1 tags
 * the export records that are read and written.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using MoreLinq;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Tasks.Tasks;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ExportSpotifyPlaylistTracklistHistoryTask : IScheduledTask
    {
        private readonly SpotifyPlaylistHistoricTrackListManager _spotifyPlaylistHistoricTrackListManager;
        private readonly S3BucketReference _destinationBucket;
        private readonly NLog.Logger _logger;
        private const string _FilenameBase = "SpotifyPlaylistTracklistHistory-";

        public ExportSpotifyPlaylistTracklistHistoryTask(SpotifyPlaylistHistoricTrackListManager spotifyPlaylistHistoricTrackListManager, S3BucketReference destinationBucket)
        {
            _spotifyPlaylistHistoricTrackListManager = spotifyPlaylistHistoricTrackListManager;
            _destinationBucket = destinationBucket;
            _logger = LogManager.GetLogger("ExportSpotifyPlaylistTracklistHistoryTask");
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            DateTime startDate = new DateTime(2016, 05, 24);
            DateTime endDate = DateTime.Today.AddDays(-1);
            // Reverse puts the newest days first.
            var dateRange = startDate.GetDateRangeTo(endDate).Reverse();
            var datesCompleted = await GetAlreadyProcessedDatesAsync();
            // Completed dates are compared on their date part only, so a stored time of day does
            // not stop a match.
            dateRange = dateRange.ExceptBy(datesCompleted, d => d.Date.Date);

            foreach (var date in dateRange)
            {
                _logger.Debug($"Begin processing {date.ToShortDateString()}");
                var tracksInPlaylist = await GetPlaylistHistoryDataAsync(date);
                var filename = await WriteToDiskAsync(date, tracksInPlaylist);
                await UploadFileAsync(filename);
                File.Delete(filename);
                _logger.Debug($"Done processing {date.ToShortDateString()}");
                // The day is recorded only after the upload and local delete succeed, so an
                // exception in any earlier step leaves it unrecorded and it is tried again on the
                // next run.
                await SetDateAsExportedAsync(date);
            }
            return default;
        }

        private async Task UploadFileAsync(string filepath)
        {
            _logger.Debug("Uploading to S3");
            var destination = _destinationBucket;
            // A new client is built for each upload from the bucket reference's keys, always in
            // the US East 1 region.
            var _client = new AmazonS3Client(destination.AccessKey, destination.SecretKey, RegionEndpoint.USEast1);
            var transferUtility = new TransferUtility(_client);
            var filename = Path.GetFileName(filepath);
            // The object key is the bucket path, a slash, then the gzipped file name.
            await transferUtility.UploadAsync(new TransferUtilityUploadRequest() { BucketName = destination.Bucket, FilePath = filepath, Key = $"{destination.BucketPath}/{filename}", CannedACL = S3CannedACL.BucketOwnerFullControl });
            _logger.Debug("Done uploading to S3");
        }

        /// <summary>
        /// Returns the path of the compressed file; the uncompressed CSV is deleted before
        /// returning.
        /// </summary>
        private async Task<string> WriteToDiskAsync(DateTime date, ConcurrentDictionary<string, List<string>> playlistTracks)
        {
            // The Swedish short-date pattern gives year-month-day order, and this same string is
            // used in both the file name and every Date column.
            var datestring = date.ToString("d", new CultureInfo("sv-se"));
            var outputDir = GetOrCreateTempDirectory();
            var filename = $"{_FilenameBase}{datestring}.csv";
            var filePath = Path.Combine(outputDir, filename);
            var fileInfo = new FileInfo(filePath);
            _logger.Debug("Writing to disk");
            using (var fileStream = fileInfo.OpenWrite())
            {
                // StreamWriter's default encoding writes no byte-order mark, so the UTF-8 preamble
                // is written to the raw stream first.
                fileStream.Write(System.Text.Encoding.UTF8.GetPreamble(), 0, System.Text.Encoding.UTF8.GetPreamble().Length);
                using (var fileWriter = new StreamWriter(fileStream))
                {
                    fileWriter.WriteLine(string.Join(";", new[] { "PlaylistUri", "Date", "TrackId", "PlaylistIndex" }));

                    foreach (var playlist in playlistTracks)
                    {
                        var playlistId = playlist.Key;
                        var playlistUri = $"spotify:playlist:{playlistId}";
                        // Tracks arrive already sorted by PlaylistIndex, so the index written here
                        // is the track's position in that sorted list rather than the stored
                        // column value.
                        foreach (var track in playlist.Value.ItemIndex())
                        {
                            // For example, playlist ID abc holding tracks t1 and t2 yields two
                            // rows beginning spotify:playlist:abc with the date string, each
                            // followed by its track ID and its position.
                            var line = string.Join(";", playlistUri, datestring, track.Item, track.Index);
                            await fileWriter.WriteLineAsync(line);
                        }
                    }
                }
            }
            // Compression runs only after the using blocks above have flushed and closed the CSV.
            var compressedFilePath = CompressFileAsync(filePath);
            File.Delete(filePath);
            _logger.Debug("Done writing to disk");
            return compressedFilePath;
        }

        /// <summary>
        /// The folder is a relative path, so it resolves against the process's current working
        /// directory.
        /// </summary>
        private string GetOrCreateTempDirectory()
        {
            var folder = "TrackListHistoryExport";
            var exists = Directory.Exists(folder);
            if (exists) return folder;
            Directory.CreateDirectory(folder);
            return folder;
        }

        private string CompressFileAsync(string filepath)
        {
            // The output name keeps the .csv extension and appends .gz.
            var filename = Path.GetFileName(filepath) + ".gz";
            var newFileName = Path.Combine(GetOrCreateTempDirectory(), filename);
            using (var originalFileStream = File.OpenRead(filepath))
            using (var compressedFileStream = File.OpenWrite(newFileName))
            using (var compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
            {
                originalFileStream.CopyTo(compressionStream);
            }
            _logger.Debug($"Done compressing {filepath} to {newFileName}");
            return newFileName;
        }

        private async Task<ConcurrentDictionary<string, List<string>>> GetPlaylistHistoryDataAsync(DateTime date)
        {
            var playlistTracks = new ConcurrentDictionary<string, List<string>>();
            // Blank or whitespace-only IDs are filtered out before any queries run.
            List<string> playlistIds = await _spotifyPlaylistHistoricTrackListManager.GetPlaylistWithHistoricTracklistsAsync(date);
            playlistIds=playlistIds.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            var playlistIdCount = playlistIds.Count;
            // Entries go into a ConcurrentDictionary, which tolerates the lambda adding them from
            // more than one task.
            await playlistIds.ItemIndex().ForEachAsync(2, async playlist =>
            {
                try
                {
                    var playlistId = playlist.Item;
                    Console.WriteLine($"{playlist.Index} / {playlistIdCount}");
                    var tracks = await GetTracksInPlaylistAsync(playlistId, date);
                    // TryAdd keeps only the first list if the same playlist ID appears twice.
                    playlistTracks.TryAdd(playlistId, tracks);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });
            return playlistTracks;
        }

        /// <summary>
        /// Returns an empty list when the playlist has no rows for that date.
        /// </summary>
        private async Task<List<string>> GetTracksInPlaylistAsync(string playlistId, DateTime date)
        {
            var result = new List<string>();
            using (var connection = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var command = connection.CreateCommand();
                command.CommandText = $"SELECT trackId FROM tblSpotifyPlaylistTrackListHistory2 WHERE PlaylistId=@playlistId AND Date = @date ORDER BY PlaylistIndex";
                command.Parameters.AddWithValue("@playlistId", playlistId);
                command.Parameters.AddWithValue("@date", date);
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var trackId = reader.GetString(0);
                        result.Add(trackId);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads every date already exported for music service ID 1; ExecuteAsync subtracts these
        /// from the range.
        /// </summary>
        private async Task<List<DateTime>> GetAlreadyProcessedDatesAsync()
        {
            var result = new List<DateTime>();
            using (var connection = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var command = connection.CreateCommand();
                command.CommandText = $"SELECT date FROM tblPlaylistHistoryExport WHERE MusicServiceId = @musicServiceId";
                command.Parameters.AddWithValue("@musicServiceId", 1);
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var date = reader.GetDateTime(0);
                        result.Add(date);
                    }
                }
            }

            return result;
        }

        private async Task SetDateAsExportedAsync(DateTime date)
        {
            // Unlike the reads, this takes a connection from GetOpenConnectionAsync rather than
            // the read-only one, because it inserts a row.
            using (var connection = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var command = connection.CreateCommand();
                command.CommandText = $"INSERT INTO tblPlaylistHistoryExport (Date, MusicServiceId) VALUES (@date, @MusicServiceId)";
                command.Parameters.AddWithValue("@date", date);
                command.Parameters.AddWithValue("@musicServiceId", 1);
                _ = await command.ExecuteNonQueryAsync();
            }
        }
    }
}
