/*
 * Wraps an AmazonS3Client with single-object operations: put, get, delete, list and copy, each
 * built from a bucket name and a key. Both put methods build their request in BuildPutRequest, so
 * every upload gets the public-read canned ACL. Both get methods copy the whole object into a
 * MemoryStream rewound to 0 and return null on any exception. The argument order is not uniform:
 * DeleteObject takes the key first, while DeleteObjectAsync and CopyObjectAsync take the bucket
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Sony.Norraro.ErrorLogging;

namespace Sony.Norraro.Core.Factory
{
    public class StorageFactory
    {
        private readonly AmazonS3Client _s3Client;

        public StorageFactory(AmazonS3Client s3Client)
        {
            _s3Client = s3Client;
        }

        public void DeleteObject(string fileName, string bucketName)
        {
            var request = new DeleteObjectRequest()
            {
                BucketName = bucketName,
                Key = fileName
            };
            _s3Client.DeleteObject(request);
        }

        /// <summary>
        /// Takes the bucket first and the key second, the reverse of DeleteObject.
        /// </summary>
        public async Task DeleteObjectAsync(string bucketName, string filePath)
        {
            var request = new DeleteObjectRequest()
            {
                BucketName = bucketName,
                Key = filePath
            };
            await _s3Client.DeleteObjectAsync(request);
        }

        public void PutObject(string fileName, string bucketName, Stream stream)
        {
            var request = BuildPutRequest(fileName, bucketName, stream);
            _s3Client.PutObject(request);
        }

        public async Task<ListObjectsResponse> ListObjectsAsync(string bucketName)
        {
            // One ListObjects call returns a single page of keys, which S3 caps at 1000; no marker
            // is passed, so later pages are not fetched.
            var request = BuildListRequest(bucketName);
            return await _s3Client.ListObjectsAsync(request);
        }

        public async Task<PutObjectResponse> PutObjectAsync(string fileName, string bucketName, Stream stream)
        {
            var request = BuildPutRequest(fileName, bucketName, stream);
            return await _s3Client.PutObjectAsync(request);
        }

        private static PutObjectRequest BuildPutRequest(string fileName, string bucketName, Stream stream)
        {
            // PublicRead makes the uploaded object readable without credentials; the same request
            // shape serves both PutObject and PutObjectAsync.
            var request = new PutObjectRequest()
            {
                BucketName = bucketName,
                Key = fileName,
                InputStream = stream,
                CannedACL = S3CannedACL.PublicRead
            };
            return request;
        }

        private static ListObjectsRequest BuildListRequest(string bucketName)
        {
            var request = new ListObjectsRequest()
            {
                BucketName = bucketName
            };
            return request;
        }

        public Stream GetObject(string filename, string bucketName)
        {
            GetObjectRequest request = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = filename,
            };

            try
            {
                GetObjectResponse resp = _s3Client.GetObject(request);
                var ms = new MemoryStream();
                // Buffering the whole object lets the network response be closed right away and
                // gives callers a seekable stream, at the cost of holding the object in memory.
                resp.ResponseStream.CopyTo(ms);
                resp.ResponseStream.Close();
                ms.Position = 0;
                return ms;
            }
            catch (Exception)
            {
                // A missing key, a missing bucket and a network error all return null, so callers
                // cannot tell them apart.
                return null;
            }
        }

        public async Task<Stream> GetObjectAsync(string filename, string bucketName)
        {
            var request = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = filename,
            };

            try
            {
                GetObjectResponse getResp = await _s3Client.GetObjectAsync(request);
                MemoryStream memoryStream = new MemoryStream();
                // Same buffering as GetObject, but the copy is awaited.
                await getResp.ResponseStream.CopyToAsync(memoryStream);
                getResp.ResponseStream.Close();

                memoryStream.Position = 0;
                return memoryStream;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<List<string>> GetObjectsAsync(string bucketName, string directory)
        {
            // With Delimiter "/", keys under deeper folders are returned as common prefixes rather
            // than objects. For example, directory "a/" lists "a/x.png" but not "a/b/y.png".
            var request = new ListObjectsRequest { BucketName = bucketName, Prefix = directory, Delimiter = "/" };
            var response = await _s3Client.ListObjectsAsync(request);
            var objects = response.S3Objects;
            // Size > 0 drops zero-byte objects, such as folder placeholder keys like "a/", and
            // keeps only the keys.
            return objects.Where(p => p.Size > 0).Select(s => s.Key).ToList();
            
        }

        public async Task CopyObjectAsync(string bucketName, string filePath, string destinationPath)
        {
            // Source and destination are in the same bucket, so this copies under a new key and
            // leaves the source in place.
            var request = new CopyObjectRequest()
            {
                SourceBucket = bucketName,
                DestinationBucket = bucketName,
                SourceKey = filePath,
                DestinationKey = destinationPath
            };
            await _s3Client.CopyObjectAsync(request);
        }
    }
}
