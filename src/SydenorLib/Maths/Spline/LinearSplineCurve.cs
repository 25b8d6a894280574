using System.Collections.Generic;

namespace SydenorLib.Maths.Spline
{
    /// <summary>Multi-dimensional samples over a sorted parameter t (e.g. gyro x/y/z over time).</summary>
    public class LinearSplineCurve
    {
        private readonly List<double> ts;
        private readonly List<double>[] coords;

        public LinearSplineCurve(List<double> t, List<double>[] dims)
        {
            ts = new List<double>(t);
            coords = new List<double>[dims.Length];
            for (var d = 0; d < dims.Length; d++)
                coords[d] = new List<double>(dims[d]);
        }

        public int Count => ts.Count;
        public double LastT => ts[ts.Count - 1];

        public double CoordAt(int index, int dim) => coords[dim][index];

        /// <summary>Index of the first sample with T >= t (Count when there is none).</summary>
        public int Index(double t) => LinearSpline.LowerBound(ts, t);
    }
}
