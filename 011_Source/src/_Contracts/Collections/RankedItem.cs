/*
 * Pairs a value with an integer weight; both are set once in the constructor and are read-only
 * afterwards.
 */
using System;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class RankedItem<T>
    {
        public T Item { get; private set; }

        public int Weight { get; private set; }

        public RankedItem(T item, int weight)
        {
            Item = item;
            Weight = weight;
        }
    }
}
