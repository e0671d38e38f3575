/*
 * Appends fetched responses as JSON lines to a local file and uploads a file to S3 under a
 * job-name and timestamp key, deleting the local copy after upload. A static lock serializes
 * appends and uploads across all instances in the process.
 */
using System;
using System.IO;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.ResponseCollector
{
    public class ResponseCollector
    {
        private const string ResponseFilePath = "ResponseData/ChartsResponse.json";
        private static readonly object _fileLock = new object();
        private readonly S3BucketReferenceWithRegion _bucket;
        private readonly AWSCredentials _credentials;

        public ResponseCollector(S3BucketReferenceWithRegion bucket, AWSCredentials credentials)
        {
            _bucket = bucket;
            // When the bucket reference carries its own access key, that key pair is used instead
            // of the supplied credentials.
            _credentials = string.IsNullOrEmpty(bucket.AccessKey) ? credentials : new BasicAWSCredentials(bucket.AccessKey, bucket.SecretKey);
        }

        public void PrepareFile(string url, string jobName, string content)
        {
            // Serialization happens outside the lock, so only the file write is serialized.
            var line = JsonConvert.SerializeObject(new { Url = url, JobName = jobName, Timestamp = DateTime.UtcNow, Response = content });
            lock (_fileLock)
            {
                // ResponseData is created relative to the current working directory before the
                // first append.
                Directory.CreateDirectory(Path.GetDirectoryName(ResponseFilePath));
                File.AppendAllText(ResponseFilePath, line + Environment.NewLine);
            }
        }

        public void UploadFile(string filePath, string jobName)
        {
            lock (_fileLock)
            {
                // A missing file makes the upload a no-op.
                if (!File.Exists(filePath))
                {
                    return;
                }

                // The key has the form jobName/yyyy-MM-dd-HH-mm-ss-fileName, using UTC time.
                var key = $"{jobName}/{DateTime.UtcNow:yyyy-MM-dd-HH-mm-ss}-{Path.GetFileName(filePath)}";
                using (var client = new AmazonS3Client(_credentials, RegionEndpoint.GetBySystemName(_bucket.Region)))
                {
                    client.PutObject(new PutObjectRequest
                    {
                        BucketName = _bucket.Bucket,
                        Key = string.IsNullOrEmpty(_bucket.BucketPath) ? key : _bucket.BucketPath.TrimEnd('/') + "/" + key,
                        FilePath = filePath
                    });
                }

                // The local file is deleted only after PutObject returns; if the upload throws,
                // the file stays in place for the next attempt.
                File.Delete(filePath);
            }
        }
    }
}
