/*
 * General collection helpers: throttled parallel async iteration, flag splitting, 1-based
 * indexing, dictionary lookups with defaults, null filtering, pairwise projection and in-memory
 * pagination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility.ConsoleUtility;

namespace Sony.Norraro.Utility.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Starts a task for every item at once but lets at most maxParallel run body together, and
        /// progress advances only after a body succeeds. WhenAll waits for every item and then
        /// throws if any body failed. maxParallel must be positive: a count of 0 never lets a body
        /// start.
        /// </summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> source, int maxParallel, Func<T, Task> body, ConsoleProgressBarCount progress = null)
        {
            using (var semaphore = new SemaphoreSlim(maxParallel))
            {
                await Task.WhenAll(source.Select(async item =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        await body(item);
                        progress?.Increment();
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
            }
        }

        /// <summary>
        /// Yields each defined member contained in flags; a zero-valued member, which HasFlag
        /// always matches, is included only when flags is 0. With None=0, A=1, B=2, flags A|B gives
        /// A and B, and None gives only None.
        /// </summary>
        public static IEnumerable<T> GetIndividualFlags<T>(this T flags) where T : struct, Enum
        {
            var value = Convert.ToInt64(flags);
            return Enum.GetValues(typeof(T)).Cast<T>().Where(f => Convert.ToInt64(f) == 0 ? value == 0 : flags.HasFlag(f));
        }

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

        public static TValue? GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : struct
        {
            return dictionary.TryGetValue(key, out var value) ? value : (TValue?)null;
        }

        /// <summary>
        /// Pairs each item with its successor, so [1,2,3] gives selector(1,2) and selector(2,3);
        /// the source is enumerated twice.
        /// </summary>
        public static IEnumerable<TResult> SelectWithPrevious<T, TResult>(this IEnumerable<T> source, Func<T, T, TResult> selector)
        {
            return source.Zip(source.Skip(1), selector);
        }

        /// <summary>
        /// Materializes the whole source to count it; 25 items with limit 10 and offset 20 give a
        /// 5-item page with Total 25.
        /// </summary>
        public static PaginatedContent<T> Paginate<T>(this IEnumerable<T> source, int limit, int offset)
        {
            var items = source.ToList();
            return items.Skip(offset).Take(limit).ToList().ExtendForPagination(limit, offset, items.Count);
        }

        public static PaginatedContent<T> ExtendForPagination<T>(this List<T> page, int limit, int offset, long total)
        {
            return new PaginatedContent<T> { Items = page, Pagination = new Pagination { Limit = limit, Offset = offset, Total = total } };
        }

        public static IEnumerable<T> AsEnumerable<T>(this T item)
        {
            yield return item;
        }
    }
}
