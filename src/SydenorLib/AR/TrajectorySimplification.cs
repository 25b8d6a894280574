/*
 * Reduces a sampled series to the indices of a Douglas–Peucker polyline, using an explicit stack
 * of index ranges instead of recursion. For each range it keeps the interior point farthest beyond
 * tolerance and splits the range there, until no range has such a point.
 */
using System;
using System.Collections.Generic;

namespace SydenorLib.AR
{
    public static class TrajectorySimplification
    {
        /// <summary>
        /// Douglas–Peucker on the series (i, values[i]): keeps the indices (ascending, first and last included) whose
        /// polyline stays within <paramref name="tolerance"/> of every value, measured along the value axis.
        /// </summary>
        public static void SimplifyTrajectory(float[] values, float tolerance, ref List<int> keptIndices)
        {
            // The caller's list is reused and emptied, or created when null, so a null or empty
            // input leaves it empty.
            keptIndices ??= new List<int>();
            keptIndices.Clear();
            if (values == null || values.Length == 0)
            {
                return;
            }

            var keep = new bool[values.Length];
            keep[0] = true;
            keep[values.Length - 1] = true;

            var ranges = new Stack<(int from, int to)>();
            ranges.Push((0, values.Length - 1));
            while (ranges.Count > 0)
            {
                var (from, to) = ranges.Pop();
                int worst = -1;
                // Seeding with tolerance makes the test strict, so a point exactly at tolerance is
                // dropped.
                float worstError = tolerance;
                for (int i = from + 1; i < to; i++)
                {
                    float t = (float)(i - from) / (to - from);
                    // Example: with values [0, 1, 0] and tolerance 0.5, range (0, 2) gives a line
                    // value of 0 at i = 1 and an error of 1, so index 1 is kept. With tolerance 1
                    // it is not kept.
                    float error = Math.Abs(values[i] - (values[from] + (values[to] - values[from]) * t));
                    if (error > worstError)
                    {
                        worstError = error;
                        worst = i;
                    }
                }

                if (worst < 0)
                {
                    continue;
                }

                keep[worst] = true;
                ranges.Push((from, worst));
                ranges.Push((worst, to));
            }

            for (int i = 0; i < keep.Length; i++)
            {
                if (keep[i])
                {
                    keptIndices.Add(i);
                }
            }
        }
    }
}
