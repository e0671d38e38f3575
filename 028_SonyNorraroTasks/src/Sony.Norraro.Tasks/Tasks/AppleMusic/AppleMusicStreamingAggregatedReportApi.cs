/*
 * Lists the gzip-compressed Apple Music aggregated report objects stored in S3 under a date
 * prefix, and downloads a chosen one as a decompressed local file. GetFilesAsync pages through the
 * object listing for one day, then turns each key into an AppleMusicAggregatedS3File with
 * ParseAppleMusicS3FilePath. A key whose name does not fit the expected underscore layout is
 * dropped rather than reported. DownloadToFileAsync takes a key, typically a FilePath returned by
 * GetFilesAsync, streams it through DownloadS3FileAsync and gunzips it to disk.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Sony.Norraro.AppleMusic.Streams;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    public class AppleMusicStreamingAggregatedReportApi
    {
        private readonly AmazonS3Client _s3Client;
        private const string _Bucket = "example-aggregated-stream-reports";
        /// <summary>
        /// Turns the distributer segment of a file name into a numeric id; a name not listed here
        /// makes parsing throw, so that file is left out of GetFilesAsync results.
        /// </summary>
        private readonly Dictionary<string, int> _distributerMapping = new Dictionary<string, int>
        {
            { "sony", 1 },
            { "theorchard", 2 },
            { "dalrefen", 3 },
            { "smejintl", 4 },
        };

        public AppleMusicStreamingAggregatedReportApi(AmazonS3Client s3Client)
        {
            _s3Client = s3Client;
        }

        public async Task<List<AppleMusicAggregatedS3File>> GetFilesAsync(DateTime date)
        {
            var filenames = new List<string>();
            // Invariant culture keeps the prefix in the form apple/yyyy-MM-dd/ whatever the
            // machine's culture is.
            string dateString = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var response = await _s3Client.ListObjectsAsync(new ListObjectsRequest
            {
                BucketName = _Bucket,
                Prefix = $"apple/{dateString}/",
            });

            filenames.AddRange(response.S3Objects.Select(p => p.Key).ToList());

            // The first response holds only one page of keys; further pages are requested with the
            // returned marker until no non-blank marker comes back.
            string nextMarker = response.NextMarker;

            while (!string.IsNullOrWhiteSpace(nextMarker))
            {
                var listObjectsResponse = await _s3Client.ListObjectsAsync(new ListObjectsRequest
                {
                    BucketName = _Bucket,
                    Prefix = $"apple/{dateString}/",
                    Marker = nextMarker
                });

                nextMarker = listObjectsResponse.NextMarker;

                filenames.AddRange(listObjectsResponse.S3Objects.Select(p => p.Key).ToList());
            }

            // Keys that fail to parse come back as null and are filtered out, so the result can be
            // shorter than the listing or empty.
            return filenames
                .Select(p => ParseAppleMusicS3FilePath(p))
                .Where(p => p != null)
                .ToList();
        }

        public async Task DownloadToFileAsync(string destinationFilepath, string fileKey)
        {
            // The using blocks are disposed in reverse order: the GZip stream first, then the
            // local file, then the S3 stream.
            using (var downloadStream = await DownloadS3FileAsync(_Bucket, fileKey))
            using (var fileStream = File.Open(destinationFilepath, FileMode.Create))
            using (var gunzippedStream = new GZipStream(downloadStream, CompressionMode.Decompress))
            {
                // Decompression expects gzip data; an object in another format fails during this
                // copy.
                await gunzippedStream.CopyToAsync(fileStream);
            }
        }

        private async Task<Stream> DownloadS3FileAsync(string bucket, string key)
        {
            // The returned stream is owned by the caller, which must dispose it as
            // DownloadToFileAsync does.
            var fileTransferUtility = new TransferUtility(_s3Client);

            var stream = await fileTransferUtility.OpenStreamAsync(new TransferUtilityOpenStreamRequest()
            {
                BucketName = bucket,
                Key = key
            });

            return stream;
        }

        private AppleMusicAggregatedS3File ParseAppleMusicS3FilePath(string filename)
        {
            try
            {
                // Removes the folder prefix and only the final extension, leaving the
                // underscore-separated name.
                string withoutExtension = Path.GetFileNameWithoutExtension(filename);

                if (string.IsNullOrWhiteSpace(withoutExtension))
                {
                    return null;
                }

                var filenameSplit = withoutExtension.Split('_');

                if (!filenameSplit.Any())
                {
                    return null;
                }

                if (filenameSplit.ElementAt(0) != "apple")
                {
                    return null;
                }

                // Segments are read by position: 0 must be apple, then date, distributer, version,
                // numeric vendor id, report kind and, for streams, a subtype; a name with too few
                // segments or a non-numeric vendor id throws and ends in null.
                string dateString = filenameSplit.ElementAt(1);
                string distributerString = filenameSplit.ElementAt(2);
                string version = filenameSplit.ElementAt(3);
                int vendorId = int.Parse(filenameSplit.ElementAt(4));
                // Country is never read from the name, so every parsed file is marked global.
                string country = "global";
                AppleS3FileType fileType = AppleS3FileType.Unknown;

                // An unrecognised kind or streams subtype leaves the file type Unknown, but the
                // file is still returned.
                switch (filenameSplit.ElementAt(5))
                {
                    case "streams":
                        {
                            string type = filenameSplit.ElementAt(6);

                            if (type == "tracks")
                            {
                                fileType = AppleS3FileType.Tracks;
                            }
                            else if (type == "summary")
                            {
                                fileType = AppleS3FileType.Summary;
                            }
                            else if (type == "containers")
                            {
                                fileType = AppleS3FileType.Playlists;
                            }
                            else if (type == "container")
                            {
                                fileType = AppleS3FileType.PlaylistsSummary;
                            }
                        }
                        break;
                    // Demographics files need only six segments, since the subtype is not read.
                    case "demographics":
                        {
                            fileType = AppleS3FileType.Demographics;
                        }
                        break;
                    default:
                        break;
                }

                int distributerId = _distributerMapping[distributerString];

                // DateTime.Parse uses the current culture, and an unparseable date segment ends in
                // null like the other failures.
                var result = new AppleMusicAggregatedS3File
                {
                    Date = DateTime.Parse(dateString),
                    DistributorId = distributerId,
                    Country = country,
                    VendorId = vendorId,
                    Version = version,
                    FilePath = filename,
                    FileType = fileType
                };

                return result;
            }
            catch (Exception)
            {
                // Every parse failure is folded into null so one odd key cannot stop the whole
                // listing.
                return null;
            }
        }
    }
}
