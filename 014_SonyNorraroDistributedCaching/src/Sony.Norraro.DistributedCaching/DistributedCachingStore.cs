/*
 * Implements the CacheCow client ICacheStore on top of DistributedCacheHandler. Each HTTP response
 * is serialized to bytes with MessageContentHttpMessageSerializer, stored under the cache key's
 * HashBase64 value and deserialized back on lookup.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CacheCow.Client;
using CacheCow.Common;

namespace Sony.Norraro.DistributedCaching
{
    public class DistributedCachingStore : ICacheStore
    {
        private readonly DistributedCacheHandler _distributedCacheHandler;
        private readonly IHttpMessageSerializerAsync _serializer = new MessageContentHttpMessageSerializer();

        public DistributedCachingStore(DistributedCacheHandler distributedCacheHandler)
        {
            _distributedCacheHandler = distributedCacheHandler;
        }

        public async Task<HttpResponseMessage> GetValueAsync(CacheKey key)
        {
            // Anything that is not a byte array, including a missing entry, counts as a miss and
            // yields null.
            if (_distributedCacheHandler.Get(key.HashBase64) is byte[] bytes)
            {
                var ms = new System.IO.MemoryStream(bytes);
                return await _serializer.DeserializeToResponseAsync(ms);
            }

            return null;
        }

        public async Task AddOrUpdateAsync(CacheKey key, HttpResponseMessage response)
        {
            var ms = new System.IO.MemoryStream();
            await _serializer.SerializeAsync(response, ms);
            // Stored with no expiry, so the entry lasts until it is removed or evicted.
            _distributedCacheHandler.Put(key.HashBase64, ms.ToArray());
        }

        public async Task<bool> TryRemoveAsync(CacheKey key)
        {
            _distributedCacheHandler.Remove(key.HashBase64);
            // Reports success without checking whether the key existed.
            return true;
        }

        public async Task ClearAsync()
        {
        }

        public void Dispose()
        {
        }
    }
}
