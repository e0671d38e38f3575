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
    }
}
