/*
 * Header for a chunked list that also records its chunk size and the UTC time it was cached.
 */
using System;

namespace Sony.Norraro.DistributedCaching
{
    [Serializable]
    public class CacheItemTooLargeObject : ToLargeObject
    {
        public CacheItemTooLargeObject(int count) : base(count)
        {
        }

        public DateTime UtcCacheTime { get; set; }

        public int GroupCount { get; set; }

    }
}
