/*
 * Helpers that read from the end of a list or just before a position in it. Both throw on a null
 * list.
 */
using System;
using System.Collections.Generic;

namespace Sydenor.Utils
{
    public class ListUtils
    {
        public static T[] GetLast<T>(List<T> list, int n)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            if (n < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(n), "n must be 0 or greater");
            }
            
            // If n is at least the count, the whole list is copied. Otherwise the last n items are
            // copied in order: for a list of 3 with n=2, the items at indexes 1 and 2.
            if (n >= list.Count)
            {
                return list.ToArray();
            }

            var result = new T[n];
            int startIndex = list.Count - n;
            for (int i = 0; i < n; i++)
            {
                result[i] = list[startIndex + i];
            }

            return result;
        }

        public static T GetPrevious<T>(List<T> list, int index)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }
            
            // Index 0 gives default (null or zero), and so does any index outside 1..Count. Index
            // Count gives the last item.
            if (index < 1 || index > list.Count)
            {
                return default(T);
            }
            return list[index - 1];
        }
    }
}
