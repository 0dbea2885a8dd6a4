using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Extensions.Enumerable
{
    public static class EnumerableExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Puts <paramref name="newItem"/> at the place of <paramref name="oldItem"/>; nothing happens if it is absent.
        /// </summary>
        public static void Replace<T>(this IList<T> list, T oldItem, T newItem)
        {
            var index = list.IndexOf(oldItem);
            if (index >= 0)
            {
                list[index] = newItem;
            }
        }

        /// <summary>
        /// Index of the first item matching the predicate, or -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var index = 0;
            foreach (var item in source)
            {
                if (predicate(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Every item once, starting at <paramref name="startIndex"/> and wrapping round to the start.
        /// </summary>
        public static IEnumerable<T> AsCircular<T>(this IList<T> list, int startIndex)
        {
            var count = list.Count;
            for (var i = 0; i < count; i++)
            {
                yield return list[((startIndex + i) % count + count) % count];
            }
        }

        /// <summary>
        /// The first item of each key, in order.
        /// </summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            return System.Linq.Enumerable.DistinctBy(source, keySelector);
        }
    }
}
