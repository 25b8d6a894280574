/*
 * Precomputes, for one transform size, a bit-reversal permutation plus cosine and negated-sine
 * twiddle tables, then runs an iterative Cooley-Tukey FFT in place over separate real and
 * imaginary arrays. Transform only reads those tables, so one instance serves any number of inputs
 * of length n. The static Hann helper needs no instance.
 */
using System;

namespace SydenorLib.Maths.SignalProcessing
{
    /// <summary>
    /// In-place radix-2 FFT of a fixed power-of-two size n: X[k] = sum x[j] * exp(-2 pi i j k / n), not normalized.
    /// </summary>
    public class FourierTransform
    {
        private readonly int n;
        private readonly int[] bitReversed;
        private readonly double[] cos;
        private readonly double[] sin;

        public FourierTransform(int n)
        {
            this.n = n;
            bitReversed = new int[n];
            var bits = 0;
            // bits is log2 of n rounded up; for n = 8 it is 3.
            while ((1 << bits) < n)
                bits++;
            for (var i = 0; i < n; i++)
            {
                var r = 0;
                for (var b = 0; b < bits; b++)
                    r |= ((i >> b) & 1) << (bits - 1 - b);
                bitReversed[i] = r;
            }

            cos = new double[n / 2];
            sin = new double[n / 2];
            for (var k = 0; k < n / 2; k++)
            {
                cos[k] = Math.Cos(2 * Math.PI * k / n);
                // Storing sine negated makes each twiddle cos - i sin = exp(-2πik/n), the forward
                // transform's sign.
                sin[k] = -Math.Sin(2 * Math.PI * k / n);
            }
        }

        public void Transform(double[] re, double[] im)
        {
            for (var i = 0; i < n; i++)
            {
                var j = bitReversed[i];
                // Swapping only when j > i does each pair once; swapping again when the loop
                // reaches j would undo it.
                if (j > i)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }

            for (var size = 2; size <= n; size <<= 1)
            {
                var half = size >> 1;
                // step maps a stage's twiddle index into the size-n tables: at size 2 step is n/2,
                // at size n it is 1, so every stage shares the same n/2 entries.
                var step = n / size;
                for (var start = 0; start < n; start += size)
                {
                    for (var k = 0; k < half; k++)
                    {
                        var wr = cos[k * step];
                        var wi = sin[k * step];
                        var a = start + k;
                        var b = a + half;
                        // Complex product t = w·x[b]; the butterfly then writes x[a] - t and x[a]
                        // + t, after t is taken from the old re[b] and im[b].
                        var tr = re[b] * wr - im[b] * wi;
                        var ti = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - tr;
                        im[b] = im[a] - ti;
                        re[a] += tr;
                        im[a] += ti;
                    }
                }
            }
        }

        /// <summary>Symmetric Hann window of length n into window[0..n-1]: 0.5 - 0.5 cos(2 pi i / (n - 1)).</summary>
        public static void GenerateHannWindow(int n, double[] window)
        {
            // A one-point window would divide by n - 1 = 0, so it is set to 1 directly.
            if (n == 1)
            {
                window[0] = 1;
                return;
            }

            for (var i = 0; i < n; i++)
                window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
        }
    }
}
