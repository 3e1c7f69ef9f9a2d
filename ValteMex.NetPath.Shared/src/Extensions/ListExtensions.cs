/*
 * Null and empty helpers for collections. NullIfEmpty turns an empty list into null so callers can
 * treat absence and emptiness alike, and IsNullOrEmpty tests for either.
 */
using System.Collections.Generic;

namespace ValteMex.NetPath.Shared.Extensions
{
    public static class ListExtensions
    {
        public static IList<T> NullIfEmpty<T>(this IList<T> sequence)
        {
            return sequence == null || sequence.Count <= 0 ? null : sequence;
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> sequence)
        {
            return sequence == null || sequence.Count == 0;
        }
    }
}
