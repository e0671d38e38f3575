/*
 * Lists and downloads daily Apple Music report objects from a fixed S3 bucket through the injected
 * AmazonS3Client. Objects are found by a key prefix made of the date as yyyyMMdd followed by a
 * report name. A download streams one object through TransferUtility into a local file. The
 * private content helpers combine these steps: they list the day's content objects, then download
 * each into a folder.
 */
namespace Sony.Norraro.AppleMusic.Streams
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Amazon.S3;
    using Amazon.S3.Model;
    using Amazon.S3.Transfer;
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public class AppleMusicStreamingReportApi
    {
        public AppleMusicStreamingReportApi(AmazonS3Client s3Client)
        {
            _s3Client = s3Client;
        }

        private readonly AmazonS3Client _s3Client;

        private const string _Bucket = "example-streaming-reports";

        /// <summary>
        /// Returns the S3 keys, not local paths, of the stream report objects under the date's
        /// folder prefix.
        /// </summary>
        public async Task<List<string>> GetFilePaths(DateTime date)
        {
            // Invariant culture keeps the prefix as plain yyyyMMdd digits whatever the machine's
            // culture is.
            var dateString = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var request = new ListObjectsRequest
            {
                BucketName = _Bucket,
                Prefix = $"{dateString}/AppleMusic_Streams_"
            };

            var objects = (await _s3Client.ListObjectsAsync(request)).S3Objects;
            return objects.Select(p => p.Key).ToList();
        }

        private async Task<List<S3Object>> ListContentFilesAsync(DateTime date)
        {
            var dateString = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var request = new ListObjectsRequest
            {
                BucketName = _Bucket,
                Prefix = $"{dateString}/AppleMusic_Content_"
            };

            return (await _s3Client.ListObjectsAsync(request)).S3Objects;
        }

        /// <summary>
        /// Returns a local path for every listed object, whether it was downloaded now or was
        /// already on disk. The file name is the last segment of the key, so a name that already
        /// exists in the folder is not fetched again.
        /// </summary>
        private async Task<List<string>> DownloadContentFilesAsync(List<S3Object> files, string destinationFolder)
        {
            var filePaths = new List<string>();
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file.Key);
                var destinationFilepath = Path.Combine(destinationFolder, fileName);
                filePaths.Add(destinationFilepath);
                if (!File.Exists(destinationFilepath))
                {
                    await DownloadToFileAsync(destinationFilepath, file.Key);
                }
            }

            return filePaths;
        }

        /// <summary>
        /// Opens the object as a stream and copies it into the destination file. Both streams are
        /// disposed when the copy ends or throws.
        /// </summary>
        public async Task DownloadToFileAsync(string destinationFilepath, string fileKey)
        {
            using (Stream downloadStream = await DownloadS3FileAsync(_Bucket, fileKey))
            using (var fileStream = File.Open(destinationFilepath, FileMode.OpenOrCreate))
            {
                await downloadStream.CopyToAsync(fileStream);
            }
        }

        /// <summary>
        /// TransferUtility.OpenStreamAsync returns the object's response stream; the caller owns it
        /// and must dispose it.
        /// </summary>
        private async Task<Stream> DownloadS3FileAsync(string bucket, string key)
        {
            var transferUtility = new TransferUtility(_s3Client);
            var request = new TransferUtilityOpenStreamRequest
            {
                BucketName = bucket,
                Key = key
            };
            return await transferUtility.OpenStreamAsync(request);
        }
    }
}
