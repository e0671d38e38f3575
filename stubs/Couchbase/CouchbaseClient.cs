// Stands in for Couchbase.CouchbaseClient of the Couchbase 1.x client: an in-process cache instead of a Couchbase bucket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Caching;
using System.Runtime.Serialization.Formatters.Binary;
using Enyim.Caching.Memcached;

namespace Couchbase
{
    public class CouchbaseClient
    {
        // Values are kept serialised, as a real bucket keeps them: callers get copies, and
        // a value that cannot be serialised is refused (Store returns false).
        private readonly MemoryCache _cache = new MemoryCache("CouchbaseClient-" + Guid.NewGuid().ToString("N"));
        private readonly object _writeLock = new object();

        public object Get(string key)
        {
            var bytes = _cache.Get(key) as byte[];
            return bytes == null ? null : Deserialize(bytes);
        }

        public IDictionary<string, IGetOperationResult> ExecuteGet(IEnumerable<string> keys)
        {
            var results = new Dictionary<string, IGetOperationResult>();
            foreach (var key in keys)
            {
                if (results.ContainsKey(key))
                {
                    continue;
                }

                var value = Get(key);
                if (value != null)
                {
                    results[key] = new GetOperationResult(value);
                }
            }

            return results;
        }

        public bool Store(StoreMode mode, string key, object value)
        {
            return StoreCore(mode, key, value, ObjectCache.InfiniteAbsoluteExpiration);
        }

        public bool Store(StoreMode mode, string key, object value, DateTime expiresAt)
        {
            if (expiresAt == DateTime.MaxValue)
            {
                return StoreCore(mode, key, value, ObjectCache.InfiniteAbsoluteExpiration);
            }

            return StoreCore(mode, key, value, new DateTimeOffset(expiresAt.ToUniversalTime(), TimeSpan.Zero));
        }

        public bool Remove(string key)
        {
            lock (_writeLock)
            {
                return _cache.Remove(key) != null;
            }
        }

        private bool StoreCore(StoreMode mode, string key, object value, DateTimeOffset expiresAt)
        {
            if (key == null || value == null)
            {
                return false;
            }

            byte[] bytes;
            try
            {
                bytes = Serialize(value);
            }
            catch (Exception)
            {
                return false;
            }

            lock (_writeLock)
            {
                var exists = _cache.Contains(key);
                if ((mode == StoreMode.Add && exists) || (mode == StoreMode.Replace && !exists))
                {
                    return false;
                }

                if (expiresAt <= DateTimeOffset.UtcNow)
                {
                    // Already expired: stored and gone at once, as the server would do.
                    _cache.Remove(key);
                    return true;
                }

                _cache.Set(key, bytes, new CacheItemPolicy { AbsoluteExpiration = expiresAt });
                return true;
            }
        }

        private static byte[] Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        private static object Deserialize(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
