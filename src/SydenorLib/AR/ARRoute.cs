/*
 * Turns ARRouteData into per-frame lookups. The constructor adds up the camera path distances and
 * builds an orientation per frame, and the query methods map a fractional frame to positions,
 * rotations, distances and lane offsets through the shared Split helper. Split clamps using
 * FrameCount, so every per-frame array it indexes must hold FrameCount entries.
 * CreateTrajectoryOrientationsForUGC replaces the orientations after construction; every later
 * read of TrajectoryOrientation uses the new set.
 */
using System;
using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// The route at run time: camera path per video frame, distances along it, orientations and lane offsets.
    /// Fractional frames interpolate between neighbouring frames; frames outside the route are clamped to it.
    /// </summary>
    public class ARRoute
    {
        private const float DefaultLeftSideOffset = 1.0f;
        private const float DefaultRightSideOffset = 0.5f;
        private const float DefaultHorizontalFov = 90f;
        // Travel direction is measured over at least this many meters, so GPS jitter while standing does not turn the route.
        private const float MinDirectionBaseMeters = 2f;

        private readonly ARRouteData data;
        private readonly int filterRadius;
        private readonly float[] distances;

        public ARRoute(ARRouteData data, int filterRadius)
        {
            this.data = data;
            // A negative radius counts as 0, which makes the filtered position the plain
            // interpolated one.
            this.filterRadius = Math.Max(0, filterRadius);
            // A null path becomes an empty route with FrameCount 0, which the query methods handle
            // separately.
            CameraPositions = data.CameraPositions ?? Array.Empty<Vector3>();
            CameraHeight = data.CameraHeight;
            MainRiderTrajectory = data.MainRiderTrajectory;

            distances = new float[CameraPositions.Length];
            for (int i = 1; i < CameraPositions.Length; i++)
            {
                // Cumulative straight-line length with distances[0] = 0: positions (0,0,0),
                // (3,4,0), (3,4,1) give 0, 5, 6. The values never decrease, which the binary
                // search in GetFrameAtDistance relies on.
                distances[i] = distances[i - 1] + Vector3.Distance(CameraPositions[i - 1], CameraPositions[i]);
            }

            // With a full rotation track the orientation follows where the camera looks, flattened
            // to the horizontal; otherwise it follows the travel direction.
            TrajectoryOrientation = HasCameraRotations ? CreateLevelCameraOrientations() : CreateTravelOrientations();
        }

        public int FrameCount => CameraPositions.Length;

        public float CameraHeight { get; }

        public Vector3[] CameraPositions { get; }

        public Quaternion[] TrajectoryOrientation { get; private set; }

        public Vector3[] MainRiderTrajectory { get; set; }

        /// <summary>
        /// A rotation track of any other length is ignored entirely, not partly used.
        /// </summary>
        private bool HasCameraRotations => data.CameraRotations != null && data.CameraRotations.Length == FrameCount;

        public float GetDistanceForFrame(float frame)
        {
            if (FrameCount == 0)
            {
                return 0;
            }

            Split(frame, out int i0, out int i1, out float t);
            // With distances 0, 5, 6, frame 1.5 gives 5 + (6 - 5) × 0.5 = 5.5.
            return distances[i0] + (distances[i1] - distances[i0]) * t;
        }

        public float GetFrameAtDistance(float distance)
        {
            if (FrameCount < 2 || distance <= 0)
            {
                return 0;
            }

            // Past the end of the path the result is the last frame.
            if (distance > distances[FrameCount - 1])
            {
                return FrameCount - 1;
            }

            // First frame whose distance reaches the wanted one (the start of a standstill, not its end).
            int lo = 0, hi = FrameCount - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (distances[mid] < distance)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            // lo is at least 1 here because distances[0] is 0 and distance > 0. Distances 0, 1, 1,
            // 3 and distance 2 give lo = 3 and frame 2 + (2 - 1) / 2 = 2.5; distance 1 gives frame
            // 1.
            float span = distances[lo] - distances[lo - 1];
            return lo - 1 + (span > 0 ? (distance - distances[lo - 1]) / span : 1);
        }

        public Vector3 GetCameraPosition(float frame)
        {
            return Lerp(CameraPositions, frame);
        }

        public Vector3 GetCameraPositionAt(int frame)
        {
            // Indexes directly without interpolating; out-of-range frames take the nearest end.
            return FrameCount == 0 ? Vector3.zero : CameraPositions[Mathf.Clamp(frame, 0, FrameCount - 1)];
        }

        /// <summary>
        /// Camera position averaged over ±filterRadius frames (the radius given to the constructor).
        /// </summary>
        public Vector3 GetFilteredCameraPosition(float frame)
        {
            if (filterRadius == 0)
            {
                return GetCameraPosition(frame);
            }

            Vector3 sum = Vector3.zero;
            for (int k = -filterRadius; k <= filterRadius; k++)
            {
                // Radius 2 averages five samples; near the ends, Split clamps the outside frames,
                // so the end position is counted several times and pulls the average toward it.
                sum += GetCameraPosition(frame + k);
            }

            return sum / (2 * filterRadius + 1);
        }

        public Quaternion GetCameraRotation(float frame)
        {
            // Without a usable rotation track, the camera rotation is the trajectory orientation.
            return HasCameraRotations ? Slerp(data.CameraRotations, frame) : GetTrajectoryOrientation(frame);
        }

        public Quaternion GetTrajectoryOrientation(float frame)
        {
            return Slerp(TrajectoryOrientation, frame);
        }

        public Quaternion GetTrajectoryOrientationAt(int frame)
        {
            return FrameCount == 0 ? Quaternion.identity : TrajectoryOrientation[Mathf.Clamp(frame, 0, FrameCount - 1)];
        }

        public Vector3 GetMainRiderPosition(float frame)
        {
            if (MainRiderTrajectory != null && MainRiderTrajectory.Length == FrameCount)
            {
                return Lerp(MainRiderTrajectory, frame);
            }

            // Without a full rider track, the rider is put CameraHeight below the camera along the
            // orientation's up axis, so the offset tilts on a slope.
            return GetCameraPosition(frame) - GetTrajectoryOrientation(frame) * Vector3.up * CameraHeight;
        }

        public float GetLeftSideOffset(float frame)
        {
            return KeyPointValue(data.LeftSideOffsetFrames, data.LeftSideOffsets, frame, DefaultLeftSideOffset);
        }

        public float GetRightSideOffset(float frame)
        {
            return KeyPointValue(data.RightSideOffsetFrames, data.RightSideOffsets, frame, DefaultRightSideOffset);
        }

        /// <summary>
        /// The (fractional) frame between <paramref name="from"/> and <paramref name="to"/> whose camera path point
        /// is nearest to <paramref name="position"/>.
        /// </summary>
        public float FindClosestFrame(Vector3 position, int from, int to)
        {
            if (FrameCount < 2)
            {
                return 0;
            }

            // Bounds are clamped and put in order, so a reversed or out-of-range window still
            // searches the overlapping frames.
            from = Mathf.Clamp(from, 0, FrameCount - 1);
            to = Mathf.Clamp(to, 0, FrameCount - 1);
            if (from > to)
            {
                (from, to) = (to, from);
            }

            if (from == to)
            {
                return from;
            }

            float bestFrame = from;
            float bestDistance = float.MaxValue;
            for (int i = from; i < to; i++)
            {
                Vector3 a = CameraPositions[i];
                Vector3 segment = CameraPositions[i + 1] - a;
                float lengthSqr = segment.sqrMagnitude;
                // t projects the point onto the segment and is clamped to it; a zero-length
                // segment uses its start.
                float t = lengthSqr > 0 ? Mathf.Clamp01(Vector3.Dot(position - a, segment) / lengthSqr) : 0;
                float distance = (a + segment * t - position).sqrMagnitude;
                // Strictly less, so on a tie the earlier segment wins.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestFrame = i + t;
                }
            }

            return bestFrame;
        }

        /// <summary>
        /// Orientations from the travel direction of the camera path (with its slope): user videos are filmed from
        /// a bike, so the camera does not look along the road.
        /// </summary>
        public void CreateTrajectoryOrientationsForUGC()
        {
            TrajectoryOrientation = CreateTravelOrientations();
        }

        /// <summary>
        /// Sets the camera's vertical field of view from the video's horizontal one at the frame, for an image of
        /// the given width / height proportions.
        /// </summary>
        public void SetCameraProjection(float frame, Camera camera, float imageProportions)
        {
            float[] fov = data.CameraProjectionParameters;
            // The angle is interpolated only when there is one value per frame; any other
            // non-empty array uses its first value for the whole route.
            float horizontalFov = fov == null || fov.Length == 0 ? DefaultHorizontalFov
                : fov.Length == FrameCount ? Lerp(fov, frame)
                : fov[0];

            float halfWidth = Mathf.Tan(horizontalFov * 0.5f * Mathf.Deg2Rad);
            // vertical = 2·atan(tan(h/2) / proportions): 90° on a 16:9 image gives 2·atan(1 /
            // 1.778) ≈ 58.7°.
            camera.fieldOfView = 2f * Mathf.Atan2(halfWidth, imageProportions) * Mathf.Rad2Deg;
        }

        private Quaternion[] CreateLevelCameraOrientations()
        {
            var orientations = new Quaternion[FrameCount];
            Quaternion[] travel = CreateTravelOrientations();
            for (int i = 0; i < FrameCount; i++)
            {
                Vector3 forward = data.CameraRotations[i] * Vector3.forward;
                // Zeroing y levels the view; looking straight up or down leaves almost nothing, so
                // the travel orientation is used for that frame instead.
                forward.y = 0;
                orientations[i] = forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward.normalized, Vector3.up) : travel[i];
            }

            return orientations;
        }

        private Quaternion[] CreateTravelOrientations()
        {
            var orientations = new Quaternion[FrameCount];
            Quaternion last = Quaternion.identity;
            for (int i = 0; i < FrameCount; i++)
            {
                int back = i, ahead = i;
                // The window widens by one frame on each side until its ends are
                // MinDirectionBaseMeters apart or it covers the whole route; at 0.5 m per frame it
                // grows to i ± 2.
                while (distances[ahead] - distances[back] < MinDirectionBaseMeters && (back > 0 || ahead < FrameCount - 1))
                {
                    back = Math.Max(0, back - 1);
                    ahead = Math.Min(FrameCount - 1, ahead + 1);
                }

                Vector3 direction = CameraPositions[ahead] - CameraPositions[back];
                // A zero direction, as on a route that never moves, keeps the previous
                // orientation, which is identity for the first frames.
                if (direction.sqrMagnitude > 1e-8f)
                {
                    last = Quaternion.LookRotation(direction.normalized, Vector3.up);
                }

                orientations[i] = last;
            }

            return orientations;
        }

        private void Split(float frame, out int i0, out int i1, out float t)
        {
            // Frame 3.25 gives i0 = 3, i1 = 4, t = 0.25; with ten frames, frame 12 is clamped to 9
            // and gives i0 = i1 = 9, t = 0.
            float clamped = Mathf.Clamp(frame, 0, FrameCount - 1);
            i0 = (int)Math.Floor(clamped);
            i1 = Math.Min(i0 + 1, FrameCount - 1);
            t = clamped - i0;
        }

        private Vector3 Lerp(Vector3[] values, float frame)
        {
            if (values.Length == 0)
            {
                return Vector3.zero;
            }

            Split(frame, out int i0, out int i1, out float t);
            return values[i0] + (values[i1] - values[i0]) * t;
        }

        private float Lerp(float[] values, float frame)
        {
            Split(frame, out int i0, out int i1, out float t);
            return values[i0] + (values[i1] - values[i0]) * t;
        }

        private Quaternion Slerp(Quaternion[] values, float frame)
        {
            if (values.Length == 0)
            {
                return Quaternion.identity;
            }

            Split(frame, out int i0, out int i1, out float t);
            return Quaternion.Slerp(values[i0], values[i1], t);
        }

        private static float KeyPointValue(int[] frames, float[] values, float frame, float defaultValue)
        {
            // Missing keys or too few values give the default; values beyond the number of frames
            // are ignored.
            if (frames == null || values == null || frames.Length == 0 || values.Length < frames.Length)
            {
                return defaultValue;
            }

            // Piecewise linear between key frames, held at the first value before them and at the
            // last value after them: frames [0, 100] with values [1, 3] give 1.5 at frame 25.
            if (frame <= frames[0])
            {
                return values[0];
            }

            for (int i = 1; i < frames.Length; i++)
            {
                if (frame < frames[i])
                {
                    float t = (frame - frames[i - 1]) / (frames[i] - frames[i - 1]);
                    return values[i - 1] + (values[i] - values[i - 1]) * t;
                }
            }

            return values[frames.Length - 1];
        }
    }
}
