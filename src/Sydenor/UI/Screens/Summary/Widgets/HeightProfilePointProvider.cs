using System.Collections.Generic;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Segments;
using UnityEngine;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    /// Provides the correct number of points for height-profile widgets,
    /// adapting quality based on repaint activity (zoom/pan).
    ///
    /// Quality levels:
    ///   High   - fast default mode, no repeated paint calls; dense sampling
    ///   Medium - consecutive rapid paints; sparser sampling
    ///   Low    - very fast repaints (many in a row); sparsest sampling
    ///
    /// After an idle period (no repaints), quality resets to High.
    /// A high-quality-needed flag is set whenever quality returns to High,
    /// so the system can schedule a one-time high-quality repaint when zoom stops.
    public static class HeightProfilePointProvider
    {
        // Point counts per quality level
        public const int HighPointCount = 200;
        public const int MediumPointCount = 120;
        public const int LowPointCount = 60;

        // Pixel-density-adaptive sampling: number of points = pixelWidth * factor, clamped to [MinPointCount, maxCount]
        private const float SamplesPerPixelHigh = 0.7f;
        private const float SamplesPerPixelMedium = 0.4f;
        private const float SamplesPerPixelLow = 0.25f;
        private const int MinPointCount = 16;

        // Repaint-rate detection thresholds (in seconds)
        private const float FastCallThreshold = 0.06f;      // calls within this are "rapid"
        private const int FastCallsForMedium = 4;           // 4 rapid calls -> Medium quality
        private const int FastCallsForLow = 10;             // 10 rapid calls -> Low quality (much faster)
        private const float IdleResetDelay = 1.0f;          // seconds of no calls before resetting to High

        public enum QualityLevel { High, Medium, Low }

        /// <summary>
        /// A negative value means GetPoints has not run yet.
        /// </summary>
        private static float lastCallTime = -1f;
        private static int fastCallStreak;
        private static QualityLevel currentQuality = QualityLevel.High;
        public static event System.Action<QualityLevel> QualityChanged;
        public static bool NeedsHighQualityRepaint { get; private set; }
        public static IReadOnlyList<SimplifiedGpsDataPoint> GetPoints(float minDistance, float maxDistance, float pixelWidth)
        {
            var now = GetTimeSeconds();
            UpdateQuality(now);

            int count = GetPointCountForQuality(currentQuality, pixelWidth);
            var points = ARSegmentsController.Instance.HeightProfile.GetUniformPoints(minDistance, maxDistance, count);

            // Stamped after sampling; ConsumeHighQualityRepaintFlag never moves it, so dt always
            // measures from the last GetPoints.
            lastCallTime = now;
            return points;
        }

        /// Returns the current quality level without affecting repaint detection.
        public static QualityLevel GetCurrentQuality()
        {
            return currentQuality;
        }

        /// If a high-quality repaint is pending, clear the flag and return true.
        public static bool ConsumeHighQualityRepaintFlag()
        {
            // Lets an idle period be detected while polling, even when no GetPoints call arrives
            // to trigger the reset.
            if (currentQuality != QualityLevel.High)
            {
                // Only upgrade to High if the idle delay has passed to avoid repaints during active interaction
                UpdateQuality(GetTimeSeconds());
            }
            if (!NeedsHighQualityRepaint) return false;
            NeedsHighQualityRepaint = false;
            return true;
        }

        private static void UpdateQuality(float now)
        {
            // Quality starts at High, so this SetQuality is a no-op and raises no repaint flag.
            if (lastCallTime < 0)
            {
                lastCallTime = now;
                fastCallStreak = 0;
                SetQuality(QualityLevel.High);
                return;
            }

            float dt = now - lastCallTime;

            if (dt < FastCallThreshold)
            {
                fastCallStreak++;
                // The streak is not reset on reaching Medium, so Low comes after 10 consecutive
                // rapid calls in total, passing through Medium first.
                if (currentQuality == QualityLevel.High && fastCallStreak >= FastCallsForMedium)
                {
                    SetQuality(QualityLevel.Medium);
                }
                else if (currentQuality == QualityLevel.Medium && fastCallStreak >= FastCallsForLow)
                {
                    SetQuality(QualityLevel.Low);
                }
            }
            else
            {
                fastCallStreak = 0;
            }

            // Idle reset: if no calls for a while, go back to high quality
            if (dt > IdleResetDelay && currentQuality != QualityLevel.High)
            {
                SetQuality(QualityLevel.High);
            }
        }

        private static void SetQuality(QualityLevel newQuality)
        {
            // Repeated sets of the same level neither raise the event nor re-arm the flag.
            if (currentQuality == newQuality) return;
            currentQuality = newQuality;
            // Handlers run before NeedsHighQualityRepaint is set for this change.
            QualityChanged?.Invoke(newQuality);
            // When returning to high quality, mark that a high-quality repaint is needed,
            // so the segments can repaint with the dense sampling after the zoom/pan action stops.
            if (newQuality == QualityLevel.High)
            {
                NeedsHighQualityRepaint = true;
            }
        }

        private static int GetPointCountForQuality(QualityLevel quality, float pixelWidth)
        {
            int maxCount = quality switch
            {
                QualityLevel.High => HighPointCount,
                QualityLevel.Medium => MediumPointCount,
                QualityLevel.Low => LowPointCount,
                _ => HighPointCount
            };

            int adaptiveCount = maxCount;
            // A width of zero or less skips the density scaling and uses the level's cap directly.
            if (pixelWidth > 0f)
            {
                float samplesPerPixel = quality switch
                {
                    QualityLevel.High => SamplesPerPixelHigh,
                    QualityLevel.Medium => SamplesPerPixelMedium,
                    QualityLevel.Low => SamplesPerPixelLow,
                    _ => SamplesPerPixelHigh
                };
                // For example, 300 px at High gives 210, capped to 200; at Medium 120; 20 px at
                // Low gives 5, raised to 16.
                int pixelBased = Mathf.Max(MinPointCount, Mathf.RoundToInt(pixelWidth * samplesPerPixel));
                adaptiveCount = Mathf.Min(maxCount, pixelBased);
            }

            return adaptiveCount;
        }

        private static float GetTimeSeconds()
        {
            // Unscaled time ignores timeScale and is constant within a frame, so two calls in one
            // frame count as rapid.
            return Time.unscaledTime;
        }
    }
}
