using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteMex.NetPath.Shared.Extensions
{
    public static class IEnumerableExtensions
    {
        // Returns whether the two collections have same elements, ignoring specific order or eventual duplicated elements in either collections.
        // Not thread-safe if the collections gets modified while doing the comparison.
        public static bool IsSetEquivalent<T>(this IEnumerable<T> list1, IEnumerable<T> list2, IEqualityComparer<T> customEqualityComparer = null)
        {
            // A null collection counts the same as an empty one.
            if (list1 == null)
                return list2 == null || !list2.Any();
            if (list2 == null)
                return !list1.Any();

            // Both sides become hash sets first, so duplicates do not affect the result.
            var antiSet = new HashSet<T>(list1, customEqualityComparer);
            foreach (var bVal in new HashSet<T>(list2, customEqualityComparer))
            {
                if (!antiSet.Remove(bVal))
                {
                    // Out of the 2nd collection, we found one which does not exists in the 1st collection.
                    // The two collections are not equivalent as sets.
                    return false;
                }
            }
            // The two collections are equivalent as sets if the antiset is empty after we removed all the values in the 2nd collections.
            return antiSet.Count == 0;
        }

        /// <summary>
        ///   Helper method to get the combinations of provided data.
        ///   This helper is used to provide all possible members for each probe. Each probe has multiple members in random order.
        /// </summary>
        /// <typeparam name="T">the parameter to make combinations from</typeparam>
        /// <param name="items">parameter provider</param>
        /// <param name="maxCombinations">maximum amount of combinations (iteration provider). Protects from an OutOfRangeException that may
        /// occur in case when amount of items is very large.</param>
        /// <returns>combination into the generic list.</returns>
        public static IEnumerable<IEnumerable<T>> Combinations<T>(this IEnumerable<T> items, int maxCombinations = 1000)
        {
            var itemList = new List<T>(items);
            var totalItems = itemList.Count;
            // Each bit of i selects one item, so n items give 2^n - 1 nonempty subsets; above 30
            // items the int cast overflows.
            var maxI = Math.Pow(2, totalItems);
            var members = new List<T>();
            // Counts down, so the full set comes first: for a, b, c the order is abc, bc, ac, ab.
            for (var i = (int) maxI - 1; i >= 1; i--)
            {
                // Protection from OutOfRangeException that will be thrown when the amount of combinations is too large.
                if (maxCombinations == 0) break;

                // No need to iterate throw the entire range, because we need to create all possible combination,
                // which doesn't include single member combinations (2^x).
                if (IsPowerOfTwo(i))
                    continue;

                // i demonstrate a set, which should be processed
                // imagine full iteration of elements from EnumerableDatas in means of generation all possible combinations
                // where we need to separate this combinations to two types: single elements and multi-elements combinations 
                // result = (2 ^ cols) - cols 
                int j = 1;
                members.Clear();
                for (var k = 0; k < totalItems; k++)
                {
                    if ((i & j) > 0)
                    {
                        // '&' - operator to equal only the elements that are already exists in bit mask
                        members.Add(itemList[k]);
                    }
                    // evaluate the next element
                    j *= 2;
                }
                // The same list instance is cleared and reused, so callers must copy each
                // combination before moving on.
                if (members.Count > 1)
                    yield return members;
                // The limit counts only yielded subsets, since single items are skipped before
                // reaching here.
                maxCombinations--;
            }
        }

        /// <summary>
        /// Stops early once a value at or above maxResult is found.
        /// </summary>
        public static TResult Max<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector, TResult maxResult)
        {
            return source.Select(selector).Max(maxResult);
        }
        
        public static TSource Max<TSource>(this IEnumerable<TSource> source, TSource maxResult)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (maxResult == null) throw new ArgumentNullException(nameof(maxResult));

            var comparer = Comparer<TSource>.Default;
            TSource max = default(TSource);
            var any = false;
            // Nulls are skipped; an empty source returns default(TSource), for example 0 for int.
            foreach (var val in source.Where(x => x != null))
            {
                if (comparer.Compare(val, maxResult) >= 0)
                    return val;

                if (!any || comparer.Compare(val, max) > 0)
                    max = val;
                any = true;
            }
            return max;
        }

        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> coll)
        {
            return coll ?? Enumerable.Empty<T>();
        }

        public static bool HasDuplicates<T>(this IEnumerable<T> collection)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            var antiSet = new HashSet<T>();
            foreach (var elem in collection)
            {
                if (!antiSet.Add(elem))
                    return true;
            }
            return false;
        }

        private static bool IsPowerOfTwo(int x)
        {
            return (x & (x - 1)) == 0;
        }
    }
}
