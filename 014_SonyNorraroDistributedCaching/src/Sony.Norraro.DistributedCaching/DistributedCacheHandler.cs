/*
 * Wraps a CouchbaseClient so every key gets the configured prefix, and stores long lists as one
 * header object plus numbered chunk entries. A write stores the header, which holds the item
 * count, under the prefixed key and then the chunks under range keys. A read fetches the header,
 * derives from its count and a group size how many chunks to expect, fetches them in one batch and
 * joins them in order. A missing or mistyped chunk makes the whole read yield null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Couchbase;
using Enyim.Caching.Memcached;

namespace Sony.Norraro.DistributedCaching
{
    public class DistributedCacheHandler
    {
        /// <summary>
        /// Chunk size used by both PutList and GetList; the reader derives the number of chunk keys
        /// from it, so both sides must use the same value.
        /// </summary>
        private const int GroupCount = 50;

        private readonly string _cachePrefix;
        private readonly CouchbaseClient _couchbaseClient;

        public DistributedCacheHandler(string cachePrefix, CouchbaseClient couchbaseClient)
        {
            _cachePrefix = cachePrefix;
            _couchbaseClient = couchbaseClient;
        }

        public object Get(string key)
        {
            // Returns whatever the client holds under the prefixed key, which for a list is its
            // ToLargeObject header rather than the items.
            return _couchbaseClient.Get(GetKey(key));
        }

        public IDictionary<string, object> Get(IEnumerable<string> keys)
        {
            // The prefix is removed from the returned keys with Replace, which strips every
            // occurrence in the key, not only the leading one.
            return _couchbaseClient.ExecuteGet(keys.Select(GetKey)).ToDictionary(k => k.Key.Replace(_cachePrefix, string.Empty), v => v.Value.Value);
        }

        /// <summary>
        /// Returns null when the header is absent or is not a ToLargeObject, when a chunk is
        /// missing, and when any exception is thrown while reading.
        /// </summary>
        public List<T> GetList<T>(string key)
        {
            try
            {
                var item = _couchbaseClient.Get(GetKey(key));
                if (item is ToLargeObject)
                {
                    // The chunk count is derived with the fixed GroupCount, not with any group
                    // size stored in the header.
                    return GetCacheListItems<T>(key, (ToLargeObject)item, GroupCount);
                }
            }
            catch (Exception)
            {
                return default;
            }

            return default;
        }

        /// <summary>
        /// Rebuilds a list from its chunk entries. With Count 120 and groupCount 50, entireParts is
        /// 2, so keys |0, |1 and |2 are fetched and hold 50, 50 and 20 items. With Count 100 three
        /// keys are fetched as well, and the last holds an empty list, matching what PutListItems
        /// writes.
        /// </summary>
        private List<T> GetCacheListItems<T>(string key, ToLargeObject obj,  int groupCount)
        {
            int itemCount = obj.Count;
            var listItems = new List<T>(itemCount);

            int entireParts = itemCount / groupCount;
            var cacheKeys = Enumerable.Range(0, entireParts + 1).Select(i => GetToLongKey(key, i)).ToList();

            var parts = _couchbaseClient.ExecuteGet(cacheKeys);

            // Loops over cacheKeys rather than the result dictionary, so chunks are appended in
            // index order.
            foreach (var cacheKey in cacheKeys)
            {
                // A chunk that expired or was evicted apart from its header makes the list
                // unusable, so null is returned instead of a partial list.
                if (!parts.ContainsKey(cacheKey))
                {
                    return null;
                }

                if (!parts[cacheKey].HasValue)
                {
                    return null;
                }

                // A chunk holding a different element type also yields null.
                if (!(parts[cacheKey].Value is IList<T> cachedItems))
                {
                    return null;
                }

                listItems.AddRange(cachedItems);
            }

            return listItems;
        }

        /// <summary>
        /// Stores the count header, then chunks of GroupCount items; header and chunks get the same
        /// expiry, or none when expiresAt is null.
        /// </summary>
        public void PutList<T>(string key, IList<T> list, DateTime? expiresAt = null)
        {
            if (expiresAt != null)
            {
                _couchbaseClient.Store(StoreMode.Set, GetKey(key), new ToLargeObject(list.Count), expiresAt.Value);
            }
            else
            {
                _couchbaseClient.Store(StoreMode.Set, GetKey(key), new ToLargeObject(list.Count));
            }

            var groupCount = GroupCount;
            PutListItems(key, list, groupCount, expiresAt);
        }

        /// <summary>
        /// Like PutList, but the header also records groupCount and the current UTC time, so
        /// GetSpecialList reads the list back with the same chunk size.
        /// </summary>
        public void PutSpecial<T>(string key, IList<T> list, DateTime? expiresAt = null, int groupCount = 50)
        {
            var item = new CacheItemTooLargeObject(list.Count) { GroupCount = groupCount, UtcCacheTime = DateTime.UtcNow };

            if (expiresAt != null)
            {
                _couchbaseClient.Store(StoreMode.Set, GetKey(key), item, expiresAt.Value);
            }
            else
            {
                _couchbaseClient.Store(StoreMode.Set, GetKey(key), item);
            }

            PutListItems(key, list, groupCount, expiresAt);
        }

        /// <summary>
        /// Returns null if the header is absent, is a plain ToLargeObject written by PutList, or
        /// any chunk is missing. Unlike GetList, exceptions from the client are not caught here.
        /// </summary>
        public SpecialListCacheItem<T> GetSpecialList<T>(string key)
        {
            var item = _couchbaseClient.Get(GetKey(key));

            if (item is CacheItemTooLargeObject objectTooLarge)
            {
                var list = GetCacheListItems<T>(key, objectTooLarge, objectTooLarge.GroupCount);
                if (list == null)
                {
                    return null;
                }

                return new SpecialListCacheItem<T>
                {
                    UtcCacheTime = objectTooLarge.UtcCacheTime,
                    Items = list
                };
            }

            return null;
        }

        /// <summary>
        /// Writes Count / groupCount + 1 chunks: 120 items with groupCount 50 give chunks of 50, 50
        /// and 20, and 100 items give a third, empty chunk. A groupCount of 0 throws
        /// DivideByZeroException after the header has already been stored.
        /// </summary>
        private void PutListItems<T>(string key, IList<T> list, int groupCount, DateTime? expiresAt)
        {
            for (var i = 0; i <= (list.Count / groupCount); i++)
            {
                var start = i * groupCount;
                var end = (i + 1) * groupCount;

                IList<T> objList = new List<T>(groupCount);
                for (var j = start; j < end; j++)
                {
                    // Guards the final chunk, whose range end runs past the list.
                    if (j < list.Count)
                    {
                        objList.Add(list[j]);
                    }
                }

                if (expiresAt != null)
                {
                    _couchbaseClient.Store(StoreMode.Set, GetToLongKey(key, i), objList, expiresAt.Value);
                }
                else
                {
                    _couchbaseClient.Store(StoreMode.Set, GetToLongKey(key, i), objList);
                }
            }
        }

        public void Put(string key, object value)
        {
            _couchbaseClient.Store(StoreMode.Set, GetKey(key), value);
        }

        /// <summary>
        /// Prefix "app:" and key "orders" give "app:Range:orders|0", which differs from the header
        /// key "app:orders".
        /// </summary>
        private string GetToLongKey(string key, int count)
        {
            return $"{_cachePrefix}Range:{key}|{count}";
        }

        public void Put(string key, object value, DateTime expiresAt)
        {
            _couchbaseClient.Store(StoreMode.Set, GetKey(key), value, expiresAt);
        }

        /// <summary>
        /// Removes only the prefixed key; chunk entries written by PutList or PutSpecial are not
        /// removed.
        /// </summary>
        public void Remove(string key)
        {
            _couchbaseClient.Remove(GetKey(key));
        }

        private string GetKey(string key)
        {
            return _cachePrefix + key;
        }
    }
}
