/*
 * Stores cached responses in the shared distributed cache as JSON strings, so all servers share
 * one cache.
 */
using Newtonsoft.Json;

using Nancy;
using Nancy.LightningCache.CacheStore;
using Nancy.LightningCache.Projection;
using Sony.Norraro.DistributedCaching;

using System;

namespace Sony.Norraro.AdminAPI.Config
{
    public class DistributedCacheStore : ICacheStore
    {
        /// <summary>
        /// Every key gets this prefix, so cache entries do not collide with other users of the
        /// shared cache. Changing it leaves existing entries unread.
        /// </summary>
        private const string Prefix = "LightningCacheStore-1.6";
        private readonly DistributedCacheHandler _distributedCacheHandler;

        public DistributedCacheStore(DistributedCacheHandler distributedCacheHandler)
        {
            _distributedCacheHandler = distributedCacheHandler;
        }

        /// <summary>
        /// A miss, a non-string value, or JSON that deserializes to null all return null, which the
        /// caller treats as not cached.
        /// </summary>
        public CachedResponse Get(string key)
        {
            var data = _distributedCacheHandler.Get(Prefix + key) as string;
            if (data != null)
            {
                var response = JsonConvert.DeserializeObject<SerializableResponse>(data);
                if (response != null)
                {
                    return new CachedResponse(response);
                }
            }
            return null;
        }

        public void Remove(string key)
        {
            _distributedCacheHandler.Remove(Prefix + key);
        }

        public void Set(string key, NancyContext context, DateTime absoluteExpiration)
        {
            // The expiration is stored both inside the serialized response and as the cache
            // entry's own absolute expiry.
            var data = JsonConvert.SerializeObject(new SerializableResponse(context.Response, absoluteExpiration));
            _distributedCacheHandler.Put(Prefix + key, data, absoluteExpiration);
        }
    }
}
