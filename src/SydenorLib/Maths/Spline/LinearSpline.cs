/*
 * Keeps parallel lists of x and y values sorted by x, inserting each point by binary search after
 * any equal x, and evaluates y(x) by linear interpolation between the bracketing points, returning
 * the end values outside the range. LowerBound is internal so LinearSplineCurve can search its own
 * sorted list with it.
 */
using System.Collections.Generic;

namespace SydenorLib.Maths.Spline
{
    /// <summary>
    /// Piecewise-linear function y(x) through points kept sorted by x. Outside the points y is the first/last value.
    /// </summary>
    public class LinearSpline
    {
        /// <summary>
        /// xs and ys always have the same length, and one index pairs a point; every mutation
        /// changes both lists.
        /// </summary>
        private readonly List<double> xs = new List<double>();
        private readonly List<double> ys = new List<double>();

        public LinearSpline()
        {
        }

        public LinearSpline(List<double> xs, List<double> ys)
        {
            // Each point goes through AddPoint, so unsorted input still ends sorted; ys needs at
            // least as many items as xs.
            for (var i = 0; i < xs.Count; i++)
                AddPoint(xs[i], ys[i]);
        }

        public int Count => xs.Count;
        public double FirstX => xs[0];
        public double LastX => xs[xs.Count - 1];
        public double FirstY => ys[0];
        public double LastY => ys[ys.Count - 1];

        public double XAt(int index) => xs[index];
        public double YAt(int index) => ys[index];
        public (double x, double y) PointAt(int index) => (xs[index], ys[index]);

        /// <summary>Inserts the point after any points with the same or smaller x.</summary>
        public void AddPoint(double x, double y)
        {
            // Appending when x is at or past the last x makes ordered input cheap and keeps equal
            // x values in insertion order.
            if (xs.Count == 0 || x >= xs[xs.Count - 1])
            {
                xs.Add(x);
                ys.Add(y);
                return;
            }

            // UpperBound returns the first strictly larger x, so a duplicate lands after existing
            // equal ones: inserting 2 into [1, 2, 3] puts it at index 2.
            var index = UpperBound(xs, x);
            xs.Insert(index, x);
            ys.Insert(index, y);
        }

        public void AddPoint((double x, double y) point)
        {
            AddPoint(point.x, point.y);
        }

        public void AddPoints(IEnumerable<(double x, double y)> points)
        {
            foreach (var point in points)
                AddPoint(point.x, point.y);
        }

        public void AddPoints(LinearSpline spline)
        {
            for (var i = 0; i < spline.Count; i++)
                AddPoint(spline.xs[i], spline.ys[i]);
        }

        public void Clear()
        {
            xs.Clear();
            ys.Clear();
        }

        public LinearSpline Clone()
        {
            var clone = new LinearSpline();
            clone.xs.AddRange(xs);
            clone.ys.AddRange(ys);
            return clone;
        }

        /// <summary>Index of the first point with X >= x (Count when there is none).</summary>
        public int Index(double x) => LowerBound(xs, x);

        public double Y(double x)
        {
            var last = xs.Count - 1;
            // An empty spline throws on xs[0]; a single point returns its y for every x.
            if (x <= xs[0])
                return ys[0];
            if (x >= xs[last])
                return ys[last];

            // xs[i - 1] < x <= xs[i]
            var i = LowerBound(xs, x);
            // The bracket xs[i - 1] < x <= xs[i] keeps the divisor positive even with duplicate x
            // values.
            return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        }

        /// <summary>
        /// Binary search for the first index whose value is not less than x; values must be
        /// ascending, and Count comes back when all are smaller.
        /// </summary>
        internal static int LowerBound(List<double> values, double x)
        {
            int lo = 0, hi = values.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (values[mid] < x)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Same search as LowerBound but passes over values equal to x, stopping at the first
        /// strictly greater one.
        /// </summary>
        private static int UpperBound(List<double> values, double x)
        {
            int lo = 0, hi = values.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) >> 1;
                if (values[mid] <= x)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }
    }
}
