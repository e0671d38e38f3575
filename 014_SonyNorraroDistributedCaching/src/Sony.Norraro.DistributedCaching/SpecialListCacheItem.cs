/*
 * Result of GetSpecialList: the reassembled list plus the UTC time it was cached.
 */
using System;
using System.Collections.Generic;

namespace Sony.Norraro.DistributedCaching
{
    public class SpecialListCacheItem<T>
    {
        public DateTime UtcCacheTime { get; set; }

        public List<T> Items { get; set; }
    }
}
