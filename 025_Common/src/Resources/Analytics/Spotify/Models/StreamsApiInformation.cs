/*
 * Finds, lists and downloads daily gzip data files in S3, under paths built from an optional
 * customer id and an upper-cased market. GetKey builds the prefix used for listing. GetBucketPath
 * puts _Bucket in front of it and passes the result as the bucket name, with "yyyy-MM-dd.gz" as
 * the object key. Tracks files use a separate tracks path that has no market. Listing pages
 * through results and turns keys whose file names parse as dates into
 * SpotifyAnalyticsStreamDataFile records. Downloads copy the object into a local file and return
 * null when the service reports NoSuchKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;

namespace Sony.Norraro.SpotifyAnalytics
{
    public class SpotifyAnalyticsApi
    {
        private readonly AmazonS3Client _s3Client;
        private const string _Bucket = "norraro-spotify-analytics/";

        public SpotifyAnalyticsApi(AmazonS3Client s3Client)
        {
            _s3Client = s3Client;
        }

        /// <summary>
        /// The key has the same "yyyy-MM-dd.gz" form used by DownloadStreamsDataFileAsync, so a
        /// true result means that download targets an existing object.
        /// </summary>
        public async Task<bool> CheckStreamsFileExistsAsync(DateTime analyticsDate, string market, string customerId)
        {
            var bucketPath = GetBucketPath(market, customerId);
            var fileKey = analyticsDate.ToString("yyyy-MM-dd") + ".gz";
            return await CheckS3FileExistsAsync(bucketPath, fileKey);
        }

        public async Task<List<SpotifyAnalyticsStreamDataFile>> GetStreamDatesAsync(string market, string customerId)
        {
            var key = GetKey(market, customerId);

            // The first request lists under the bare prefix; later requests pass the last
            // NextMarker until it comes back blank, adding each page to the first page's list.
            var objects = await _s3Client.ListObjectsAsync(new ListObjectsRequest()
            {
                BucketName = _Bucket,
                Prefix = key,
            });
            var s3Objects = objects.S3Objects;
            var marker = objects.NextMarker;

            while (!string.IsNullOrWhiteSpace(marker))
            {
                var fileList = await _s3Client.ListObjectsAsync(new ListObjectsRequest()
                {
                    BucketName = _Bucket,
                    Prefix = key,
                    Marker = marker,
                });
                marker = fileList.NextMarker;
                s3Objects.AddRange(fileList.S3Objects);
            }

            var availableFiles = new List<SpotifyAnalyticsStreamDataFile>();
            // Keys ending in "/" are left out, so only file-like keys are considered.
            foreach (var fileMeta in s3Objects.Where(p => !p.Key.EndsWith("/")))
            {
                var availableFile = TryParseDate(fileMeta.Key);
                if (availableFile.HasValue)
                {
                    availableFiles.Add(new SpotifyAnalyticsStreamDataFile
                    {
                        FilePath = fileMeta.Key,
                        Date = availableFile.Value
                    });
                }
            }

            return availableFiles;
        }

        /// <summary>
        /// Takes the text after the last path separator and removes ".gz" before parsing with the
        /// current culture's rules; a name that doesn't parse, such as "summary.gz", gives null and
        /// the key is skipped.
        /// </summary>
        private DateTime? TryParseDate(string argKey)
        {
            var parts = System.IO.Path.GetFileName(argKey);
            if (string.IsNullOrWhiteSpace(parts))
            {
                return null;
            }
            if (DateTime.TryParse(parts.Replace(".gz", string.Empty), out var result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Returns destinationFilepath on success and null when the object doesn't exist.
        /// </summary>
        public async Task<string> DownloadStreamsDataFileAsync(DateTime analyticsDate, string market, string customerId,
            string destinationFilepath)
        {
            var bucketPath = GetBucketPath(market, customerId);
            var fileKey = analyticsDate.ToString("yyyy-MM-dd") + ".gz";
            try
            {
                await DownloadToFileAsync(destinationFilepath, bucketPath, fileKey);
            }
            catch (Amazon.Runtime.AmazonServiceException ex)
            {
                // Only the NoSuchKey error code becomes a null result; every other service error
                // is rethrown to the caller.
                if (ex.ErrorCode == "NoSuchKey")
                {
                    return null;
                }
                throw;
            }
            
            return destinationFilepath;            
        }

        private static string GetBucketPath(string market, string customerId)
        {
            var key = GetKey(market, customerId);
            return $"{_Bucket}{key}";
        }

        /// <summary>
        /// For customerId "c1" and market "se" the key is "c1/streams/SE"; with a blank customerId
        /// it is "streams/SE".
        /// </summary>
        private static string GetKey(string market, string customerId)
        {
            string key;
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                key = $"{customerId}/streams/{market.ToUpperInvariant()}";
            }
            else
            {
                key = $"streams/{market.ToUpperInvariant()}";
            }

            return key;
        }

        /// <summary>
        /// Tracks files are not split by market, so only the customer id, when present, changes the
        /// path.
        /// </summary>
        public async Task<string> DownloadTracksDataFileAsync(DateTime analyticsDate, string customerId,
            string destinationFilepath)
        {
            string bucketPath;
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                bucketPath = $"{_Bucket}{customerId}/tracks";
            }
            else
            {
                bucketPath = $"norraro-spotify-analytics/tracks";
            }

            var fileKey = analyticsDate.ToString("yyyy-MM-dd") + ".gz";
            try
            {
                await DownloadToFileAsync(destinationFilepath, bucketPath, fileKey);
            }
            catch (Amazon.Runtime.AmazonServiceException ex)
            {
                if (ex.ErrorCode == "NoSuchKey")
                {
                    return null;
                }
                throw;
            }
            
            return destinationFilepath;
        }

        /// <summary>
        /// FileMode.Create overwrites any existing file at destinationFilepath; both streams are
        /// disposed when the copy ends or fails.
        /// </summary>
        private async Task DownloadToFileAsync(string destinationFilepath, string bucket, string fileKey)
        {
            using (var downloadStream = await DownloadS3FileAsync(bucket, fileKey))
            {
                using (var fileStream = System.IO.File.Open(destinationFilepath, System.IO.FileMode.Create))
                {
                    await downloadStream.CopyToAsync(fileStream);
                }
            }
        }

        /// <summary>
        /// Any AmazonServiceException yields false, not only a 404; exceptions of other types still
        /// propagate.
        /// </summary>
        private async Task<bool> CheckS3FileExistsAsync(string bucket, string key)
        {
            try
            {
                return (await _s3Client.GetObjectMetadataAsync(new GetObjectMetadataRequest()
                {
                    BucketName = bucket,
                    Key = key,
                })).HttpStatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (Amazon.Runtime.AmazonServiceException e)
            {
                if (e.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// The returned stream belongs to the caller, who must dispose it; DownloadToFileAsync does
        /// so with a using block.
        /// </summary>
        private async Task<System.IO.Stream> DownloadS3FileAsync(string bucket, string key)
        {
            var transferUtility = new TransferUtility(_s3Client);
            return await transferUtility.OpenStreamAsync(new TransferUtilityOpenStreamRequest()
            {
                BucketName = bucket,
                Key = key,
            });
        }
    }

    /// <summary>
    /// One listed data file: its full S3 key and the date parsed from its file name.
    /// </summary>
    public class SpotifyAnalyticsStreamDataFile
    {
        public DateTime Date { get; set; }
        public string FilePath { get; set; }
    }
}
