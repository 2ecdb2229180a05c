/*
 * Adds an eager for-each over any sequence and a content comparison for byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        public static bool IsEqualTo(this byte[] a, byte[] b)
        {
            // The same reference, two nulls included, counts as equal; a single null does not.
            // Otherwise the elements are compared in order.
            return a == b || (a != null && b != null && a.SequenceEqual(b));
        }
    }
}
