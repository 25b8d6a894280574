using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydenor.Backend.AR.Route
{
    /// <summary>
    /// Sorted, non-overlapping inclusive ranges of route frames.
    /// </summary>
    public class FrameRanges
    {
        private readonly List<Tuple<int, int>> list = new List<Tuple<int, int>>();

        public IEnumerable<Tuple<int, int>> ranges => list;

        public bool IsEmpty => list.Count == 0;

        public void Clear() => list.Clear();

        public void AddIndex(int index) => AddRange(index, index);

        public void AddRange(int from, int to)
        {
            // Reversed bounds are swapped, so AddRange(9, 5) stores 5-9.
            if (to < from)
            {
                (from, to) = (to, from);
            }

            // join every range that overlaps or touches the new one
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var r = list[i];
                // Touching ranges count too: 1-3 plus a new 4-6 gives 1-6. Walking backwards keeps
                // RemoveAt from skipping entries.
                if (r.Item2 + 1 >= from && r.Item1 - 1 <= to)
                {
                    from = Math.Min(from, r.Item1);
                    to = Math.Max(to, r.Item2);
                    list.RemoveAt(i);
                }
            }

            // Inserting before the first range that starts after the new one keeps the list
            // sorted.
            var at = list.FindIndex(r => r.Item1 > to);
            list.Insert(at < 0 ? list.Count : at, Tuple.Create(from, to));
        }

        /// <summary>
        /// Joins ranges whose gap is at most maxDistance frames.
        /// </summary>
        public void MergeNearRanges(int maxDistance)
        {
            for (var i = list.Count - 2; i >= 0; i--)
            {
                // The gap is next start minus previous end. With maxDistance 5, 10-20 and 25-30
                // become 10-30. Walking backwards lets a merged range also join the one before it.
                if (list[i + 1].Item1 - list[i].Item2 <= maxDistance)
                {
                    list[i] = Tuple.Create(list[i].Item1, list[i + 1].Item2);
                    list.RemoveAt(i + 1);
                }
            }
        }

        public bool Contains(int frame) => list.Any(r => r.Item1 <= frame && frame <= r.Item2);

        /// <summary>
        /// True when the frame is not after the end of the last range.
        /// </summary>
        public bool FrameIsBeforeEnd(int frame) => list.Count > 0 && frame <= list[list.Count - 1].Item2;

        /// <summary>
        /// -1 when the list is empty.
        /// </summary>
        public int First => list.Count > 0 ? list[0].Item1 : -1;

        public override string ToString() => string.Join(", ", list.Select(r => r.Item1 + "-" + r.Item2));
    }
}
