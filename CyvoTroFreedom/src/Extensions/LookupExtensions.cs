/*
 * Orders lookup-style items into three groups: entries whose Code (Name, for AttemptMethod) is
 * "<None>", then items with Rank 1 or more by ascending Rank and then by Code through
 * NaturalComparer, then Rank 0 items by Code alone. The four methods repeat this logic for
 * different element and return types. Each returns null for a null input and otherwise copies the
 * input with ToList, so the source is enumerated once and the three queries run over that copy.
 */
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data.Models;
using CG.Commons.Util;

namespace CyvoTro.Freedom.Extensions {
    public static class LookupExtensions {
        /// <summary>
        /// Single comparer shared by every Code and Name ordering below, built from the default
        /// NaturalComparerOptions value.
        /// </summary>
        private static readonly NaturalComparer NaturalComparer = 
            new NaturalComparer(default(NaturalComparerOptions));

        /// <summary>
        /// Sort's an ILookup list by the property rank
        /// </summary>
        [System.Obsolete("Use OrderByRank instead")]
        public static List<ILookupItem> SortByRankList(this List<ILookupItem> collection) {
            // A null collection yields null rather than an empty list, so callers must check for
            // null.
            if (collection == null) {
                return null;
            }

            var innerList = collection.ToList();

            // Every "<None>" entry, duplicates included, goes first whatever its Rank.
            var nones = innerList.OrderBy(l => l.Code, NaturalComparer)
                                 .Where(t => t.Code == "<None>");
            // Ranked items sort by Rank, with ties broken by Code. Items with Rank below 0 and a
            // Code other than "<None>" match none of the three filters and are left out of the
            // result.
            var order = innerList . OrderBy(l => l.Rank)
                                 . ThenBy(l => l.Code, NaturalComparer)
                                 . Where(t => t.Rank >= 1 && t.Code != "<None>");
            // Rank 0 items come after all ranked ones, ordered by Code only.
            var unranked  = innerList.OrderBy(l => l.Code, NaturalComparer)
                                     .Where(t => t.Rank == 0 && t.Code != "<None>");


            // Example: A (Rank 2), B (Rank 1), C (Rank 0) and <None> (Rank 5) give <None>, B, A,
            // C. Building a new List runs the deferred queries immediately.
            return new List<ILookupItem>(nones.Concat(order).Concat(unranked));
        }
        
        /// <summary>
        /// Sort's an ILookup IEnumerable by the property rank
        /// </summary>
        [System.Obsolete("Use OrderByRank instead")]
        public static IEnumerable<ILookupItem> SortByRankIEnumerable(this IEnumerable<ILookupItem> collection) {
            if (collection == null) {
                return null;
            }
            var innerList = collection.ToList();

            var nones = innerList.OrderBy(l => l.Code, NaturalComparer)
                                 .Where(t => t.Code == "<None>");
            var order = innerList . OrderBy(l => l.Rank)
                                 . ThenBy(l => l.Code, NaturalComparer)
                                 . Where(t => t.Rank >= 1 && t.Code != "<None>");
            var unranked  = innerList.OrderBy(l => l.Code, NaturalComparer)
                                     .Where(t => t.Rank == 0 && t.Code != "<None>");


            // The result is lazy: the sorts rerun on each enumeration over the innerList snapshot,
            // so later changes to the source collection do not show up.
            return nones.Concat(order).Concat(unranked);
        }

        [System.Obsolete("Use OrderByRank instead")]
        public static IEnumerable<EmissionPoint> SortByRankEp(this IEnumerable<EmissionPoint> collection) {
            if (collection == null) {
                return null;
            }
            var innerList = collection.ToList();

            var nones = innerList.OrderBy(l => l.Code, NaturalComparer)
                                 .Where(t => t.Code == "<None>");
            var order = innerList . OrderBy(l => l.Rank)
                                 . ThenBy(l => l.Code, NaturalComparer)
                                 . Where(t => t.Rank >= 1 && t.Code != "<None>");
            var unranked  = innerList.OrderBy(l => l.Code, NaturalComparer)
                                     .Where(t => t.Rank == 0 && t.Code != "<None>");


            return nones.Concat(order).Concat(unranked);
        }

        [System.Obsolete("Use OrderByRank instead")]
        public static List<AttemptMethod> SortByRankAm(this IEnumerable<AttemptMethod> collection) {
            if (collection == null) {
                return null;
            }

            var innerList = collection.ToList();

            // Same three-group ordering as the other methods, keyed on Name instead of Code.
            var nones = innerList.OrderBy(l => l.Name, NaturalComparer)
                                 .Where(t => t.Name == "<None>");
            var order = innerList . OrderBy(l => l.Rank)
                                 . ThenBy(l => l.Name, NaturalComparer)
                                 . Where(t => t.Rank >= 1 && t.Name != "<None>");
            var unranked  = innerList.OrderBy(l => l.Name, NaturalComparer)
                                     .Where(t => t.Rank == 0 && t.Name != "<None>");


            return new List<AttemptMethod>(nones.Concat(order).Concat(unranked));
        }
    }
}
