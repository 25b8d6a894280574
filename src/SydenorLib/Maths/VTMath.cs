using System;

namespace SydenorLib.Maths
{
    /// <summary>
    /// Scalar helpers. Lerp and InverseLerp do not clamp, so they also extrapolate; callers clamp where needed.
    /// </summary>
    public static class VTMath
    {
        public static int RoundToInt(float value)
        {
            return (int)Math.Round(value);
        }

        public static int CeilToInt(double value)
        {
            return (int)Math.Ceiling(value);
        }

        public static int FloorToInt(double value)
        {
            return (int)Math.Floor(value);
        }

        /// <summary>Smallest power of two that is greater than or equal to n (1 for n &lt;= 1).</summary>
        public static int NextPowerOf2(int n)
        {
            var result = 1;
            while (result < n)
                result <<= 1;
            return result;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        /// <summary>Largest multiple of step that is not greater than value.</summary>
        public static float Floor(float value, float step)
        {
            // The epsilon absorbs float noise: 1.3f / 0.1f is 12.99999..., which must floor to 13, not 12.
            return (float)(Math.Floor((double)value / step + 1e-5) * step);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        public static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>Value at x of the line through (x0, y0) and (x1, y1); y0 when x0 == x1.</summary>
        public static float Lerp(float x0, float y0, float x1, float y1, float x)
        {
            return Lerp(y0, y1, InverseLerp(x0, x1, x));
        }

        /// <summary>Where value lies between a (0) and b (1); 0 when a == b.</summary>
        public static float InverseLerp(float a, float b, float value)
        {
            return a == b ? 0f : (value - a) / (b - a);
        }

        /// <summary>Hermite 3t² - 2t³ of t clamped to [0, 1].</summary>
        public static float SmoothStep(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }
    }
}
