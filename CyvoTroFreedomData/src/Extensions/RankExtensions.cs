using System.Collections.Generic;
using System.Linq;
using Cyvotro.Common.Util;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.Extensions
{
    /// <summary>
    /// Picklist order: the "&lt;None&gt;" entry first, then ranked entries (Rank 1 and up) by rank
    /// and natural order of their text, then unranked ones (Rank 0) by text. Negative ranks are
    /// left out.
    /// </summary>
    public static class RankExtensions
    {
        private static readonly NaturalComparer NaturalComparer = new NaturalComparer(default(NaturalComparerOptions));

        public static IEnumerable<TLookupItem> OrderByRank<TLookupItem>(this IEnumerable<TLookupItem> items) where TLookupItem : ILookupItem =>
            OrderByRank(items, i => i.Code, i => i.Rank);

        public static IEnumerable<EmissionPoint> OrderByRank(this IEnumerable<EmissionPoint> items) =>
            OrderByRank(items, i => i.Code, i => i.Rank);

        /// <summary>
        /// Attempt methods are ordered by Name.
        /// </summary>
        public static IEnumerable<AttemptMethod> OrderByRank(this IEnumerable<AttemptMethod> items) =>
            OrderByRank(items, i => i.Name, i => i.Rank);

        private static IEnumerable<T> OrderByRank<T>(IEnumerable<T> items, System.Func<T, string> text, System.Func<T, int> rank)
        {
            var list = items.ToList();
            return list.Where(i => text(i) == ILookupItem.NoneLabel)
                .Concat(list.Where(i => rank(i) >= 1 && text(i) != ILookupItem.NoneLabel).OrderBy(rank).ThenBy(text, NaturalComparer))
                .Concat(list.Where(i => rank(i) == 0 && text(i) != ILookupItem.NoneLabel).OrderBy(text, NaturalComparer));
        }
    }
}
