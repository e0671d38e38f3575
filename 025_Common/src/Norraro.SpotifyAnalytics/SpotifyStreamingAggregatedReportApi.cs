/*
 * Lists and downloads gzipped report files from one fixed S3 bucket for a given date.
 * GetFilesAsync pages through the keys under "spotify/<yyyy-MM-dd>/" and turns each key into a
 * SpotifyS3File through ParseSpotifyS3FilePath, dropping keys that do not parse. Callers then pass
 * a FilePath to DownloadToFileAsync, which streams the object through GZip decompression into a
 * local file. The only state shared across calls is the injected S3 client and a read-only
 * distributer lookup.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Sony.Norraro.SpotifyAnalytics.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.SpotifyAnalytics
{
    public class SpotifyStreamingAggregatedReportApi
    {
        /// <summary>
        /// The client is supplied by the caller and is never disposed by this class.
        /// </summary>
        private readonly AmazonS3Client _s3Client;
        private const string _Bucket = "sme-aggregated-stream-reports";

        /// <summary>
        /// Maps the third underscore-separated filename segment to a distributer id, for example
        /// "theorchard" to 2. Keys use the default case-sensitive comparer, so "Sony" would not
        /// match.
        /// </summary>
        private readonly Dictionary<string, int> _distributerMapping = new Dictionary<string, int>
        {
            { "sony", 1 },
            { "theorchard", 2 },
            { "dalrefen", 3 },
            { "smejintl", 4 }
        };

        public SpotifyStreamingAggregatedReportApi(AmazonS3Client s3Client)
        {
            _s3Client = s3Client;
        }

        /// <summary>
        /// May return an empty list when nothing is under the prefix or no key parses.
        /// </summary>
        public async Task<List<SpotifyS3File>> GetFilesAsync(DateTime date)
        {
            var filenames = new List<String>();
            // Invariant culture keeps the prefix in ASCII digits with hyphens whatever the
            // machine's culture is.
            var dateString = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var files = await _s3Client.ListObjectsAsync(new ListObjectsRequest
            {
                BucketName = _Bucket,
                Prefix = "spotify/" + dateString + "/"
            });

            filenames.AddRange((from p in files.S3Objects
                select p.Key).ToList());

            // Each call returns one page. The loop feeds NextMarker back as Marker until the
            // response gives no marker, appending every page's keys.
            var nextMarker = files.NextMarker;
            while (!string.IsNullOrWhiteSpace(nextMarker))
            {
                var nextFiles = await _s3Client.ListObjectsAsync(new ListObjectsRequest
                {
                    BucketName = _Bucket,
                    Prefix = "spotify/" + dateString + "/",
                    Marker = nextMarker
                });

                nextMarker = nextFiles.NextMarker;

                filenames.AddRange((from p in nextFiles.S3Objects
                    select p.Key).ToList());
            }

            // Unrecognised or malformed keys come back as null and are filtered out here, so they
            // vanish without any error.
            var parsedFiles = filenames.Select(p => ParseSpotifyS3FilePath(p))
                .Where(p => p != null)
                .ToList();

            return parsedFiles;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing destination. The object must be gzip data, or
        /// CopyToAsync throws InvalidDataException partway through, leaving a partial file.
        /// </summary>
        public async Task DownloadToFileAsync(string destinationFilepath, string fileKey)
        {
            // The usings dispose in reverse order: GZip, then file, then download stream.
            // GZipStream already closes the download stream, and the second Dispose on it is
            // harmless.
            using (var downloadStream = await DownloadS3FileAsync(_Bucket, fileKey))
            using (var fileStream = File.Open(destinationFilepath, FileMode.Create))
            using (var gunzippedStream = new GZipStream(downloadStream, CompressionMode.Decompress))
            {
                await gunzippedStream.CopyToAsync(fileStream);
            }
        }

        private async Task<Stream> DownloadS3FileAsync(string bucket, string key)
        {
            // The returned response stream belongs to the caller, which disposes it in
            // DownloadToFileAsync.
            var transferUtility = new TransferUtility(_s3Client);
            var request = new TransferUtilityOpenStreamRequest
            {
                BucketName = bucket,
                Key = key
            };

            return await transferUtility.OpenStreamAsync(request);
        }

        /// <summary>
        /// Reads the basename as underscore-separated parts: spotify, date, distributer, version,
        /// then a country or kind segment. For example, parts spotify, a date, theorchard, v2, gb,
        /// any segment, playlists give country "gb", version 2, distributer 2 and type Playlists.
        /// Only the last extension is stripped, and the date segment must contain no underscores.
        /// </summary>
        private SpotifyS3File ParseSpotifyS3FilePath(string filename)
        {
            // Any failure here returns null and the file is skipped. Failures include too few
            // parts (ElementAt throws), an unmapped distributer, an unknown version or an
            // unparsable date.
            try
            {
                var basename = Path.GetFileNameWithoutExtension(filename);
                if (String.IsNullOrWhiteSpace(basename))
                {
                    return null;
                }

                var fileParts = basename.Split(new[] { '_' });
                if (!fileParts.Any())
                {
                    return null;
                }

                if (fileParts.ElementAt(0) != "spotify")
                {
                    return null;
                }

                var dateString = fileParts.ElementAt(1);
                var sourceString = fileParts.ElementAt(2);
                var version = ParseVersion(fileParts);

                // Saves, demographics and listenersummary files carry no country segment and
                // default to "global".
                string country = "global";
                SpotifyS3FileType fileType;
                var fileTypeString = fileParts.ElementAt(4);
                if (fileTypeString == "saves" || fileTypeString == "demographics")
                {
                    fileType = GetFileType(fileTypeString);
                }
                else if (fileTypeString == "listenersummary")
                {
                    // For listenersummary files, segment 5 picks the subtype. Any value other than
                    // playlist, playlists or tracks rejects the file.
                    var summaryType = fileParts.ElementAt(5);
                    if (summaryType == "playlist")
                    {
                        fileType = SpotifyS3FileType.ListenerSummaryPlaylistTracks;
                    }
                    else if (summaryType == "playlists")
                    {
                        fileType = SpotifyS3FileType.ListenerSummaryPlaylists;
                    }
                    else if (summaryType == "tracks")
                    {
                        fileType = SpotifyS3FileType.ListenerSummaryTracks;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    // Otherwise segment 4 is taken as the country and segment 6 as the type, and
                    // segment 5 is ignored. An unrecognised type yields Unknown rather than null,
                    // so such files are still returned.
                    country = fileTypeString;
                    fileType = GetFileType(fileParts.ElementAt(6));
                }

                var distributerIdString = sourceString;
                // The indexer throws KeyNotFoundException for an unmapped source, and the catch
                // below turns that into a skipped file.
                var distributerId = _distributerMapping[distributerIdString];

                // DateTime.Parse uses the current culture, unlike the invariant formatting used to
                // build the listing prefix.
                var file = new SpotifyS3File
                {
                    Date = DateTime.Parse(dateString),
                    DistributorId = distributerId,
                    Country = country,
                    Version = version,
                    FilePath = filename,
                    FileType = fileType
                };
                return file;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only the exact, case-sensitive strings "v1" and "v2" are accepted. Anything else throws,
        /// and the caller's catch turns that into null.
        /// </summary>
        private static int ParseVersion(string[] fileParts)
        {
            var version = fileParts.ElementAt(3);
            if (version.Equals("v1"))
            {
                return 1;
            }
            else if (version.Equals("v2"))
            {
                return 2;
            }
            else
            {
                throw new NotSupportedException("Unknown version in filename");
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Singular "playlist" maps to PlaylistTracks, plural
        /// "playlists" to Playlists, and "saves" to SaveSkips. Anything else returns Unknown
        /// instead of failing.
        /// </summary>
        private SpotifyS3FileType GetFileType(string type)
        {
            if (type.Equals("playlists"))
            {
                return SpotifyS3FileType.Playlists;
            }
            else if (type.Equals("playlist"))
            {
                return SpotifyS3FileType.PlaylistTracks;
            }
            else if (type.Equals("tracks"))
            {
                return SpotifyS3FileType.Tracks;
            }
            else if (type.Equals("summary"))
            {
                return SpotifyS3FileType.Summary;
            }
            else if (type.Equals("demographics"))
            {
                return SpotifyS3FileType.Demographics;
            }
            else if (type.Equals("saves"))
            {
                return SpotifyS3FileType.SaveSkips;
            }
            else
            {
                return SpotifyS3FileType.Unknown;
            }
        }
    }
}
