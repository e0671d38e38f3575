/*
 * Exports one day's playlist tracklist history at a time from a MySQL table into gzipped,
 * semicolon-separated files in an S3 bucket. ExecuteAsync first lists the bucket to find the days
 * already exported, reading each day back out of the file name, and then goes through the
 * remaining days one by one. For each day, GetPlaylistHistoryDataAsync asks the playlist manager
 * for all playlists and queries the rows for each one. WriteToDiskAsync then writes and compresses
 * a local file, and UploadFileAsync puts it under the bucket path. The shared file name prefix and
 * date format are what link the written names to the skip check.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using MySql.Data.MySqlClient;
using NLog;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Playlists;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MoreLinq;


namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    public class ExportAppleMusicPlaylistTracklistHistoryTask : IScheduledTask
    {
        private readonly AppleMusicPlaylistManager _appleMusicPlaylistManager;
        private readonly S3BucketReference _destinationBucket;
        private readonly Logger _logger;
        private readonly AmazonS3Client _s3Client;
        /// <summary>
        /// Both WriteToDiskAsync and GetAlreadyProcessedDatesAsync use this prefix. The first
        /// builds names as prefix + day + ".csv.gz" and the second strips the prefix to get the day
        /// back, so changing it makes earlier uploads invisible to the skip check.
        /// </summary>
        private const string _FilenameBase = "AppleMusicPlaylistTracklistHistory-";

        public ExportAppleMusicPlaylistTracklistHistoryTask(AppleMusicPlaylistManager appleMusicPlaylistManager, S3BucketReference destinationBucket)
        {
            _appleMusicPlaylistManager = appleMusicPlaylistManager;
            _destinationBucket = destinationBucket;
            // The client is built once from the bucket's own keys with a fixed US East 1 region,
            // and it is used for both listing and uploading.
            _s3Client = new AmazonS3Client(_destinationBucket.AccessKey, _destinationBucket.SecretKey, RegionEndpoint.USEast1);
            _logger = LogManager.GetLogger(nameof(ExportAppleMusicPlaylistTracklistHistoryTask));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // We have the following dates
            var startDate = new DateTime(2017, 06, 02);
            // The range is reversed, so the loop visits days in the opposite order from what
            // GetDateRangeTo yields. Each day is exported and uploaded separately, so days
            // finished before a failure stay uploaded.
            var dateRange = DateTimeExtensions.GetDateRangeTo(startDate, DateTime.Today).Reverse().ToList();

            // Don't process dates that has been processed before
            var processedDates = await GetAlreadyProcessedDatesAsync();
            // MoreLinq's ExceptBy compares both sequences by the key selector's Date and drops any
            // day whose file already exists, so a rerun only exports new days.
            dateRange = dateRange.ExceptBy(processedDates, t => t.Date.Date).ToList();

            foreach (var date in dateRange)
            {
                _logger.Debug($"Begin processing {date.ToShortDateString()}");

                var data = await GetPlaylistHistoryDataAsync(date);

                // The returned path is the compressed .gz file; the plain CSV has already been
                // deleted by then.
                var outputFile = await WriteToDiskAsync(date, data);

                await UploadFileAsync(outputFile);

                _logger.Debug($"Done processing {date.ToShortDateString()}");
            }

            return null;
        }

        /// <summary>
        /// Collects every object key under BucketPath + "/" + prefix, requesting further pages with
        /// Marker until NextMarker comes back empty. It then parses the day from each file name and
        /// ignores names that don't parse.
        /// </summary>
        private async Task<List<DateTime>> GetAlreadyProcessedDatesAsync()
        {
            string prefix = _destinationBucket.BucketPath + "/" + _FilenameBase;
            var objects = await _s3Client.ListObjectsAsync(new ListObjectsRequest
            {
                BucketName = _destinationBucket.Bucket,
                Prefix = prefix
            });
            // The first page's list is kept and extended in place with the objects from each later
            // page.
            var s3Objects = objects.S3Objects;
            var nextMarker = objects.NextMarker;
            while (!string.IsNullOrWhiteSpace(nextMarker))
            {
                var nextObjects = await _s3Client.ListObjectsAsync(new ListObjectsRequest
                {
                    BucketName = _destinationBucket.Bucket,
                    Prefix = prefix,
                    Marker = nextMarker
                });
                nextMarker = nextObjects.NextMarker;
                s3Objects.AddRange(nextObjects.S3Objects);
            }


            var existingDates = new List<DateTime>();
            // Keys ending in "/" are folder placeholder objects and carry no day.
            foreach (var s3Object in s3Objects.Where(p => !p.Key.EndsWith("/")))
            {
                var fileName = Path.GetFileName(s3Object.Key);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    DateTime date;
                    // Stripping the prefix and ".csv.gz" leaves only the day text. TryParse reads
                    // it in the current culture, so that culture must accept the year-month-day
                    // form written by WriteToDiskAsync.
                    if (DateTime.TryParse(fileName.Replace(_FilenameBase, string.Empty).Replace(".csv.gz", string.Empty), out date))
                    {
                        existingDates.Add(date);
                    }
                }
            }

            return existingDates;
        }

        /// <summary>
        /// Uploads the file under BucketPath, using its local file name as the key, and grants the
        /// bucket owner full control of the object.
        /// </summary>
        private async Task UploadFileAsync(string filepath)
        {
            _logger.Debug($"Uploading to S3");

            var transferUtility = new TransferUtility(_s3Client);
            var s3FileName = Path.GetFileName(filepath);
            var uploadRequest = new TransferUtilityUploadRequest
            {
                BucketName = _destinationBucket.Bucket,
                FilePath = filepath,
                Key = _destinationBucket.BucketPath + "/" + s3FileName,
                CannedACL = S3CannedACL.BucketOwnerFullControl,
            };
            await transferUtility.UploadAsync(uploadRequest);

            _logger.Debug("Done uploading to S3");
        }


        private async Task<string> WriteToDiskAsync(DateTime date, ConcurrentDictionary<string, Dictionary<string, List<long>>> playlistTracks)
        {
            // The sv-se short date pattern gives a year-month-day string, which is used in the
            // file name and in every row's Date column.
            var datestring = date.ToString("d", new CultureInfo("sv-se"));

            var directory = GetOrCreateTempDirectory();

            string fileName = _FilenameBase + datestring + ".csv";
            var filePath = Path.Combine(directory, fileName);
            var fileInfo = new FileInfo(filePath);

            _logger.Debug("Writing to disk");
            using (var fileStream = fileInfo.OpenWrite())
            {
                // The UTF-8 byte order mark is written by hand before the StreamWriter is
                // attached, because StreamWriter's default UTF-8 encoding writes none.
                fileStream.Write(Encoding.UTF8.GetPreamble(), 0, Encoding.UTF8.GetPreamble().Length);
                using (var fileWriter = new StreamWriter(fileStream))
                {
                    // The header columns are in the same order as the values joined for each row
                    // below.
                    fileWriter.WriteLine(string.Join(";", "PlaylistId", "Storefront", "Date", "SongId", "PlaylistIndex"));
                    foreach (var playlistTrackSet in playlistTracks)
                    {
                        string playlistUri = playlistTrackSet.Key;

                        foreach (var trackSet in playlistTrackSet.Value)
                        {
                            string storefront = trackSet.Key;

                            // GetTracksInPlaylistAsync returns songs in playlist position order,
                            // so the index from ItemIndex records each song's place within its
                            // storefront's list.
                            foreach (var track in trackSet.Value.ItemIndex())
                            {
                                var line = string.Join(";", playlistUri, storefront, datestring, track.Item, track.Index);
                                await fileWriter.WriteLineAsync(line);
                            }
                        }
                    }
                }
            }

            // Compression runs after the using blocks have flushed and closed the CSV, and the
            // uncompressed file is deleted afterwards.
            var compressedFile = CompressFileAsync(filePath);

            File.Delete(filePath);
            _logger.Debug("Done writing to disk");

            return compressedFile;
        }

        /// <summary>
        /// The folder is relative to the current working directory, and the same folder and file
        /// names are used again on every run.
        /// </summary>
        private string GetOrCreateTempDirectory()
        {
            string folderName = "TrackListHistoryExport";
            if (Directory.Exists(folderName))
            {
                return folderName;
            }

            Directory.CreateDirectory(folderName);
            return folderName;
        }

        /// <summary>
        /// Runs synchronously: it gzips the file into &lt;name&gt;.gz in the same folder and
        /// returns that path.
        /// </summary>
        private string CompressFileAsync(string filepath)
        {
            var compressedFileName = Path.GetFileName(filepath) + ".gz";
            var compressedFilePath = Path.Combine(GetOrCreateTempDirectory(), compressedFileName);

            using (FileStream originalFileStream = File.OpenRead(filepath))
            {
                using (FileStream compressedFileStream = File.OpenWrite(compressedFilePath))
                {
                    // The GZipStream is disposed before the output file stream, so the gzip
                    // trailer is written before the file is closed.
                    using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                    {
                        originalFileStream.CopyTo(compressionStream);
                    }
                }
            }

            _logger.Debug($"Done compressing {filepath} to {compressedFilePath}");
            return compressedFilePath;
        }

        /// <summary>
        /// Builds a map of playlistId to storefront to ordered song ids for one day. A playlist
        /// whose query throws is logged and left out, so that day's file has no rows for it.
        /// </summary>
        private async Task<ConcurrentDictionary<string, Dictionary<string, List<long>>>> GetPlaylistHistoryDataAsync(DateTime date)
        {
            var playlistTracks = new ConcurrentDictionary<string, Dictionary<string, List<long>>>();

            var tmpAllPlaylistIds = await _appleMusicPlaylistManager.GetPlaylistsAsync();
            var allPlaylistIds = tmpAllPlaylistIds.Items;

            // If ForEachAsync runs the callbacks at the same time, the ConcurrentDictionary lets
            // each one add its result with TryAdd. A playlist id seen twice keeps only its first
            // result.
            await allPlaylistIds.ItemIndex().ForEachAsync(2, async playlist =>
            {
                try
                {
                    string playlistId = playlist.Item.Id;
                    Console.WriteLine($"{playlist.Index} / {allPlaylistIds.Count}");

                    var tracksInPlaylist = await GetTracksInPlaylistAsync(playlistId, date);

                    playlistTracks.TryAdd(playlistId, tracksInPlaylist);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });

            return playlistTracks;
        }

        /// <summary>
        /// Opens its own connection for each call and reads one playlist's rows for the day. The
        /// rows come ordered by Storefront then Position, so appending keeps each list in position
        /// order: rows (se, 11), (se, 12), (us, 7) become {se: [11, 12], us: [7]}.
        /// </summary>
        private async Task<Dictionary<string, List<long>>> GetTracksInPlaylistAsync(string playlistId, DateTime date)
        {
            var playlistTrackIds = new Dictionary<string, List<long>>();
            using (var connection = DatabaseHandler.GetOpenConnection())
            {
                MySqlCommand command = connection.CreateCommand();
                command.CommandText = "SELECT Storefront, SongId FROM tblAppleMusicPlaylistTracklistHistory WHERE PlaylistId=@playlistId AND Date = @date ORDER BY Storefront, Position";
                command.Parameters.AddWithValue("@playlistId", playlistId);
                command.Parameters.AddWithValue("@date", date);

                var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    string storefront = reader.GetString("storefront");
                    long songId = reader.GetLong("songId");

                    List<long> storefrontTrackList;
                    if (playlistTrackIds.TryGetValue(storefront, out storefrontTrackList))
                    {
                        storefrontTrackList.Add(songId);
                    }
                    else
                    {
                        playlistTrackIds.Add(storefront, new List<long> {songId});
                    }
                }
            }

            return playlistTrackIds;
        }
    }
}
