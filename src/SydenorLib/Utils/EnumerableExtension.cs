/*
 * Adds LINQ-style helpers: running an action on each item, optionally with a zero-based running
 * index, and testing for a null or empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydenorLib.Utils
{
    public static class EnumerableExtension
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>Runs the action on each item with the item's index.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in source)
            {
                action(item, index++);
            }
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            // Any stops at the first item, so a lazy sequence yields at most one element here.
            return source == null || !source.Any();
        }
    }
}
