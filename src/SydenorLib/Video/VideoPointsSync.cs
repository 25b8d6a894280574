using System.Collections.Generic;

namespace SydenorLib.Video
{
    /// <summary>
    /// <see cref="IVideoSync"/> over (distance, time) points in time order, linear between them and clamped to
    /// the first and last point; video frame = time × fps.
    /// </summary>
    public class VideoPointsSync : IVideoSync
    {
        private readonly float[] distances;
        private readonly float[] frames;

        public VideoPointsSync(List<VideoPoint> points, float fps)
        {
            distances = new float[points.Count];
            frames = new float[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                distances[i] = points[i].Distance;
                frames[i] = points[i].Time * fps;
            }
        }

        public float LastVideoFrame => frames.Length == 0 ? 0 : frames[frames.Length - 1];

        public float LastDistance => distances.Length == 0 ? 0 : distances[distances.Length - 1];

        /// <summary>
        /// The first frame at which the distance is reached (the start of a standstill, not its end).
        /// </summary>
        public float GetVideoFrameAtDistance(float distance)
        {
            return Interpolate(distances, frames, distance);
        }

        public float GetDistanceForVideoFrame(float frame)
        {
            return Interpolate(frames, distances, frame);
        }

        private static float Interpolate(float[] keys, float[] values, float key)
        {
            if (keys.Length == 0)
            {
                return 0;
            }

            if (key <= keys[0])
            {
                return values[0];
            }

            if (key > keys[keys.Length - 1])
            {
                return values[keys.Length - 1];
            }

            // First index whose key reaches the wanted one; keys never decrease.
            int lo = 1, hi = keys.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (keys[mid] < key)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            float span = keys[lo] - keys[lo - 1];
            float t = span > 0 ? (key - keys[lo - 1]) / span : 1;
            return values[lo - 1] + (values[lo] - values[lo - 1]) * t;
        }
    }
}
