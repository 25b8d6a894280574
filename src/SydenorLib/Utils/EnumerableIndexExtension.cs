/*
 * Finds an item's zero-based position by walking the sequence once with the default equality
 * comparer, stopping at the first match.
 */
using System.Collections.Generic;

namespace SydenorLib.Utils
{
    public static class EnumerableIndexExtension
    {
        /// <summary>Position of the first item equal to <paramref name="value"/>, or -1.</summary>
        public static int IndexOf<T>(this IEnumerable<T> source, T value)
        {
            // The default comparer accepts nulls, so a null value matches the first null item.
            var comparer = EqualityComparer<T>.Default;
            var index = 0;
            foreach (var item in source)
            {
                if (comparer.Equals(item, value))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }
    }
}
