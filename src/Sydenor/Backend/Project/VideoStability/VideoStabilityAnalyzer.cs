/*
 * Reads gyro samples from CSV files and scores camera shake by how much spectral amplitude each
 * axis has between 0.5 and 1.5 Hz. LoadGyroData must run first: it parses the files, makes the
 * timestamps increase, builds a spline curve and estimates the sampling frequency, and the scoring
 * methods read that shared state. A range score masks the samples, scores Hann-windowed 20 s FFT
 * windows and averages them. A point score uses one 20 s window centred on the given time. Each
 * score takes the maximum over the three axes, and ConvertStabilityScoreToRating maps it to a 0–5
 * rating.
 */
using NLog;
using SydenorLib.Logging;
using SydenorLib.Maths;
using SydenorLib.Maths.Spline;
using SydenorLib.Maths.SignalProcessing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Sydenor.Backend.Project.VideoStability
{
    public class VideoStabilityAnalyzer
    {
        /// <summary>
        /// Seconds of usable samples a score needs; shorter spans give NaN.
        /// </summary>
        private const double MinTimeWindow = 5.0;

        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private static readonly LinearSpline ScoreToRating = CreateScoreToRatingSpline();

        /// <summary>
        /// Shared time base plus x, y and z coordinates; null before loading and after a failed
        /// load.
        /// </summary>
        private LinearSplineCurve gyroData;
        /// <summary>
        /// Inverse of the median sample interval; 0 when fewer than two samples exist.
        /// </summary>
        private double samplingFrequency;

        public int SampleCount => gyroData?.Count ?? 0;

        public double Duration {
            get {
                // Returns the last timestamp rather than last minus first, so it equals the length
                // only when times start near zero.
                if (gyroData is not { Count: > 0 })
                    return 0;

                return gyroData.LastT;
            }
        }

        /// <summary>
        /// Parallel lists that Add keeps equal in length, one entry per parsed CSV row.
        /// </summary>
        private class ImuData
        {
            public List<double> t = new List<double>();
            public List<double> x = new List<double>();
            public List<double> y = new List<double>();
            public List<double> z = new List<double>();

            public void Add(double t, double x, double y, double z)
            {
                this.t.Add(t);
                this.x.Add(x);
                this.y.Add(y);
                this.z.Add(z);
            }

            public void Clear()
            {
                t.Clear();
                x.Clear();
                y.Clear();
                z.Clear();
            }
        }

        /// <summary>
        /// Replaces any earlier data even on failure; then gyroData becomes null, samplingFrequency
        /// 0 and the result false. Files are appended in list order, and FixTimestamps keeps the
        /// joined times increasing.
        /// </summary>
        public bool LoadGyroData(List<string> filePaths)
        {
            if (TryLoadImuData(filePaths, out var imuData))
                FixTimestamps(imuData.t);

            gyroData = CreateSpline(imuData);
            samplingFrequency = EstimateSamplingFrequency(imuData?.t);

            if (gyroData is not null)
                Log.Info($"Loaded {gyroData.Count} gyro samples with duration {Duration:F1} s and sampling frequency {samplingFrequency:F1} Hz.");

            return imuData is not null;
        }

        public double GetStabilityScore(
            double startTime,
            double endTime,
            List<(double, double)> excludeRanges)
        {
            if (gyroData is null || gyroData.Count == 0)
            {
                Log.Warn("No gyro data loaded.");
                return double.NaN;
            }

            var mask = GenerateMask(startTime, endTime, excludeRanges);

            // A higher score means more shake because the rating spline falls as scores rise, so
            // the worst axis decides.
            var scoreX = GetStabilityScore(dim: 0, mask);
            var scoreY = GetStabilityScore(dim: 1, mask);
            var scoreZ = GetStabilityScore(dim: 2, mask);

            return Math.Max(scoreX, Math.Max(scoreY, scoreZ));
        }

        public double GetStabilityScore(double time)
        {
            if (gyroData is null || gyroData.Count == 0)
            {
                Log.Warn("No gyro data loaded.");
                return double.NaN;
            }

            var scoreX = GetStabilityScore(time, dim: 0);
            var scoreY = GetStabilityScore(time, dim: 1);
            var scoreZ = GetStabilityScore(time, dim: 2);

            return Math.Max(scoreX, Math.Max(scoreY, scoreZ));
        }

        public static double ConvertStabilityScoreToRating(double score)
        {
            return ScoreToRating.Y(score);
        }

        /// <summary>
        /// Slides windows of n = ceil(20·fs) samples over the unmasked samples. For fs = 200, n =
        /// 4000, paddedN = 4096 and stepSamples = 1000. Masked samples are skipped, so kept samples
        /// on both sides of an excluded range join into one window. The trailing partial window is
        /// scored too, and the window scores are averaged.
        /// </summary>
        private double GetStabilityScore(int dim, List<bool> mask = null)
        {
            var fs = samplingFrequency;
            var sampleCount = GetSampleCount(mask);
            if (sampleCount / fs < MinTimeWindow)
                return double.NaN;

            var n = VTMath.CeilToInt(20.0 * fs);
            var paddedN = VTMath.NextPowerOf2(n);
            var stepSamples = n / 4;

            var fft = new FourierTransform(paddedN);
            var real = new double[paddedN];
            var imag = new double[paddedN];
            var dataWindow = new double[n];
            var hannWindow = new double[n];

            FourierTransform.GenerateHannWindow(n, hannWindow);

            var dataIndex = 0;
            var scores = new List<double>();

            for (var i = 0; i < gyroData.Count; i++)
            {
                if (mask != null && !mask[i])
                    continue;

                dataWindow[dataIndex] = gyroData.CoordAt(i, dim);
                real[dataIndex] = dataWindow[dataIndex] * hannWindow[dataIndex];
                imag[dataIndex] = 0;

                dataIndex++;

                if (dataIndex == n)
                {
                    // Zero-pads up to the power-of-two length given to FourierTransform.
                    for (var j = dataIndex; j < paddedN; j++) { real[j] = 0; imag[j] = 0; }

                    fft.Transform(real, imag);
                    var score = GetStabilityScore(real, imag, n, paddedN, fs);
                    scores.Add(score);
                    dataIndex = 0;

                    // The last n/4 samples start the next window, so neighbouring windows share a
                    // quarter of their samples. The Hann weights are applied again because the
                    // samples move to new positions.
                    for (; dataIndex < stepSamples; dataIndex++)
                    {
                        dataWindow[dataIndex] = dataWindow[n - stepSamples + dataIndex];
                        real[dataIndex] = dataWindow[dataIndex] * hannWindow[dataIndex];
                        imag[dataIndex] = 0;
                    }
                }
            }

            // Builds a Hann window sized to the leftover samples so the short final segment is
            // tapered across its own length.
            FourierTransform.GenerateHannWindow(dataIndex, hannWindow);
            for (var i = 0; i < dataIndex; i++)
            {
                real[i] = dataWindow[i] * hannWindow[i];
            }

            for (var i = dataIndex; i < paddedN; i++) { real[i] = 0; imag[i] = 0; }

            fft.Transform(real, imag);
            var lastScore = GetStabilityScore(real, imag, dataIndex, paddedN, fs);
            scores.Add(lastScore);

            var sum = 0.0;
            for (var i = 0; i < scores.Count; i++)
                sum += scores[i];
            return scores.Count > 0 ? sum / scores.Count : double.NaN;
        }

        /// <summary>
        /// Covers time ± 10 s using the indices that gyroData.Index returns. Near the start or end
        /// of the recording the window is clipped, and fewer than 5 s of samples gives NaN.
        /// </summary>
        private double GetStabilityScore(double time, int dim)
        {
            const double TimeWindow = 20.0;
            var startTime = time - TimeWindow / 2;
            var endTime = time + TimeWindow / 2;

            var startIndex = gyroData.Index(startTime);
            var endIndex = gyroData.Index(endTime);

            var sampleCount = endIndex - startIndex;
            if (sampleCount / samplingFrequency < MinTimeWindow)
                return double.NaN;

            // Uses the real sample count here, not ceil(20·fs), so the FFT length follows the
            // clipped window.
            var paddedN = VTMath.NextPowerOf2(sampleCount);

            var fft = new FourierTransform(paddedN);
            var real = new double[paddedN];
            var imag = new double[paddedN];
            var hannWindow = new double[sampleCount];

            FourierTransform.GenerateHannWindow(sampleCount, hannWindow);

            var i = 0;
            for (var dataIndex = startIndex; dataIndex < endIndex; dataIndex++, i++)
            {
                var value = gyroData.CoordAt(dataIndex, dim);
                real[i] = value * hannWindow[i];
                imag[i] = 0;
            }

            for (var j = i; j < paddedN; j++) { real[j] = 0; imag[j] = 0; }

            fft.Transform(real, imag);
            return GetStabilityScore(real, imag, sampleCount, paddedN, samplingFrequency);
        }

        /// <summary>
        /// df is the bin width. For fs = 200 and n = 4096, df ≈ 0.0488 Hz, iMin = floor(10.24) = 10
        /// and iMax = ceil(30.72) = 31. gamma scales by the count k of real samples, not the padded
        /// length, so zero padding does not shrink the amplitudes. The band sum approximates the
        /// integral of the amplitude over 0.5–1.5 Hz.
        /// </summary>
        private static double GetStabilityScore(double[] real, double[] imag, int k, int n, double fs)
        {
            const double MinF = 0.5;
            const double MaxF = 1.5;

            var df = fs / n;
            var iMin = Math.Max(VTMath.FloorToInt(MinF / df), 0);
            var iMax = Math.Min(VTMath.CeilToInt(MaxF / df), n - 1);

            var gamma = 1.0 / Math.Sqrt(k);

            var sum = 0.0;
            for (var i = iMin; i <= iMax; i++)
            {
                var asd = gamma * Math.Sqrt(real[i] * real[i] + imag[i] * imag[i]);
                sum += asd * df;
            }

            return 10 * sum;
        }

        /// <summary>
        /// Gives one bool per sample, true where the sample is used. Samples outside [startIndex,
        /// endIndex) are false. Each exclusion becomes a half-open index range sorted by start, and
        /// a null list means no exclusions.
        /// </summary>
        private List<bool> GenerateMask(
            double startTime,
            double endTime,
            List<(double, double)> excludeRanges)
        {
            var mask = new List<bool>();

            var ranges = excludeRanges
                ?.Select(x => (gyroData.Index(x.Item1), gyroData.Index(x.Item2)))
                .OrderBy(x => x.Item1)
                .ToList();
            ranges ??= new List<(int, int)>();

            var startIndex = gyroData.Index(startTime);
            var endIndex = gyroData.Index(endTime);

            var rangeIndex = 0;
            for (var i = 0; i < gyroData.Count; i++)
            {
                if (i < startIndex || i >= endIndex)
                {
                    mask.Add(false);
                    continue;
                }

                // Moves past ranges that ended before i, which is possible because i only grows.
                while (rangeIndex < ranges.Count && i >= ranges[rangeIndex].Item2)
                    rangeIndex++;

                var value = rangeIndex < ranges.Count && i >= ranges[rangeIndex].Item1 && i < ranges[rangeIndex].Item2;
                mask.Add(!value);
            }

            return mask;
        }

        /// <summary>
        /// Any exception in any file drops everything read so far and returns false; partial data
        /// is not kept.
        /// </summary>
        private static bool TryLoadImuData(List<string> filePaths, out ImuData imuData)
        {
            try
            {
                imuData = new ImuData();
                foreach (var dataFile in filePaths)
                    LoadImuData(dataFile, imuData);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load gyro data");
                imuData = null;
            }

            return imuData is not null;
        }

        /// <summary>
        /// Skips the first line as a header. Each later line is split into t, x, y, z by commas and
        /// parsed with invariant culture, and further columns are ignored. A row that fails to
        /// parse, including one with too few columns, is dropped, and only the first failure per
        /// file is logged.
        /// </summary>
        private static void LoadImuData(string path, ImuData imuData)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            using var sr = new StreamReader(fs);

            // header
            sr.ReadLine();

            var error = false;

            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    var parts = line.Split(',');

                    var t = double.Parse(parts[0], CultureInfo.InvariantCulture);
                    var x = double.Parse(parts[1], CultureInfo.InvariantCulture);
                    var y = double.Parse(parts[2], CultureInfo.InvariantCulture);
                    var z = double.Parse(parts[3], CultureInfo.InvariantCulture);

                    imuData.Add(t, x, y, z);
                }
                catch (Exception ex)
                {
                    if (!error)
                    {
                        Log.Error(ex, "Failed to parse IMU line: " + line + ", reason: " + ex.Message);
                        error = true;
                    }
                }
            }
        }

        /// <summary>
        /// Treats the timestamps as milliseconds. When a time goes backwards, as when a following
        /// file restarts its clock, the offset d moves it 5 ms past the previous sample and shifts
        /// the later samples by the same amount. For example, if the previous time is 10000, a raw
        /// 0 gives d = 10005. Equal timestamps are left as they are. The final division turns all
        /// times into seconds.
        /// </summary>
        private static void FixTimestamps(List<double> times)
        {
            var d = 0.0;
            for (var i = 1; i < times.Count; i++)
            {
                if (times[i] + d < times[i - 1])
                    d = times[i - 1] - times[i] + 5.0;

                times[i] += d;
            }

            for (var i = 0; i < times.Count; i++)
                times[i] /= 1000.0;
        }

        /// <summary>
        /// A null mask counts every loaded sample.
        /// </summary>
        private int GetSampleCount(List<bool> mask)
        {
            if (mask == null)
                return gyroData?.Count ?? 0;

            var sampleCount = 0;
            for (var i = 0; i < mask.Count; i++)
            {
                if (mask[i])
                    sampleCount++;
            }

            return sampleCount;
        }

        /// <summary>
        /// One curve shares the time list among the three coordinate lists, so coordinate 0 is x, 1
        /// is y and 2 is z.
        /// </summary>
        private static LinearSplineCurve CreateSpline(ImuData imuData)
        {
            if (imuData == null)
                return null;

            return new LinearSplineCurve(imuData.t, new List<double>[] { imuData.x, imuData.y, imuData.z });
        }

        /// <summary>
        /// The median ignores occasional gaps. Intervals of 0.005, 0.005, 0.005 and 0.1 s give a
        /// median of 0.005 s, which is 200 Hz.
        /// </summary>
        private static double EstimateSamplingFrequency(List<double> times)
        {
            if (times is not { Count: > 1 })
                return 0;

            var divs = new List<double>();
            for (var i = 1; i < times.Count; i++)
                divs.Add(times[i] - times[i - 1]);

            divs.Sort();

            var n = divs.Count;

            var median = n % 2 == 1 ? 
                divs[n / 2] : 
                (divs[n / 2 - 1] + divs[n / 2]) / 2;

            return 1.0 / median;
        }

        /// <summary>
        /// Piecewise-linear points from score 0.8 (rating 5) down to score 20 (rating 0). A score
        /// of 5.25 lies halfway between (4.5, 4) and (6, 3.5), so its rating is 3.75.
        /// </summary>
        private static LinearSpline CreateScoreToRatingSpline()
        {
            var spline = new LinearSpline();

            spline.AddPoint(0.8, 5);
            spline.AddPoint(1.5, 4.5);
            spline.AddPoint(4.5, 4);
            spline.AddPoint(6, 3.5);
            spline.AddPoint(7, 3);
            spline.AddPoint(8, 2.5);
            spline.AddPoint(9.5, 2);
            spline.AddPoint(11, 1.5);
            spline.AddPoint(13, 1);
            spline.AddPoint(15, 0.5);
            spline.AddPoint(20, 0);

            return spline;
        }
    }
}
