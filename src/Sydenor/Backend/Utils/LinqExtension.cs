/*
 * Small sequence helpers: a key-based set difference, an order-sensitive hash over a sequence and
 * a null-tolerant sequence comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydenor.Backend.Utils
{
    public static class LinqExtension
    {
        public static IEnumerable<TSource> ExceptBy<TSource, TKey>(
            this IEnumerable<TSource> source, IEnumerable<TSource> other, 
            Func<TSource, TKey> keySelector )
        {
            var set = new HashSet<TKey>(other.Select(keySelector) );
            // set.Add also fails for a key already seen earlier in source, so duplicates by key
            // are dropped as well and only the first item per key is yielded, lazily.
            foreach( var item in source.Where( item => set.Add( keySelector( item ) ) ) )
            {
                yield return item;
            }
        }

        public static int GetEnumerableHashCode<T>(this IEnumerable<T> flags)
        {
            if (flags == null)
            {
                return 0;
            }
            // Multiplication binds tighter than XOR, so each step is (397 * current) ^ hash; the
            // result depends on order, so the same items in another order usually hash
            // differently.
            return flags.Aggregate(377, (current, item) => 397 * current ^ item.GetHashCode());
        }

        public static bool NullableSequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            // Two nulls are equal and one null is not; otherwise elements are compared in order
            // with default equality.
            if (first== null && second == null)
            {
                return true;
            }
            else if (first == null || second == null)
            {
                return false;
            }

            return first.SequenceEqual(second);
        }
    }
}
