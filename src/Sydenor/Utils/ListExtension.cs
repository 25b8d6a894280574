/*
 * Replaces the first element that matches the predicate; nothing changes when none matches.
 */
using System.Collections.Generic;

namespace Sydenor.Utils
{
    public static class ListExtension
    {
        public static void ReplaceWhere<T>(this List<T> thiz, T element, System.Predicate<T> match) {
            var index = thiz.FindIndex(match);
            if (index != -1) {
                thiz[index] = element;
            }
        }
    }
}
