using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.Utility.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<ItemIndex<T>> ItemIndex<T>(this IEnumerable<T> source)
        {
            return source.Select((item, index) => new ItemIndex<T> { Item = item, Index = index + 1 });
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static IEnumerable<T> FilterNull<T>(this IEnumerable<T> source) where T : class
        {
            return source.Where(item => item != null);
        }

        public static IEnumerable<T> FilterNull<T>(this IEnumerable<T?> source) where T : struct
        {
            return source.Where(item => item.HasValue).Select(item => item.Value);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
