/*
 * Header stored in place of a long list, recording how many items its chunks hold.
 */
using System;

namespace Sony.Norraro.DistributedCaching
{
    [Serializable]
    public class ToLargeObject
    {
        public ToLargeObject(int count)
        {
            Count = count;
        }

        public int Count { get; set; }
    }
}
