/*
 * Static debug helpers that draw lines, crosses and boxes with Unity's Debug.DrawLine, and that
 * turn positions along a route, given as a frame number and a sideways offset, into scene points.
 * Every route helper subtracts the route's camera position at the scene controller's CurrentFrame,
 * minus CameraOriginOffset, so all points share one origin. sceneController.GetRoutePosition maps
 * a point to (frame, xOffset, yOffset). The xOffset is then made relative to the main rider with
 * GetMainRiderXOffset before GetPointOnSurface samples the route. The search helpers either step
 * whole frames and test segments, or bisect fractional frames down to 0.01.
 */
using System;
using System.Linq;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Route;
using UnityEngine;
using Utils;

namespace Scripts.Utils
{
    public static class DebugUtils
    {
        #region angle

        /// <summary>
        /// Draws a line of the given length along the rotated orientation (forward by default),
        /// plus two half-length lines perpendicular to it (green and blue) that show how the
        /// rotation rolls around that line.
        /// </summary>
        public static void DrawAngle(Vector3 start, Quaternion rotation, Color mainColor, float duration,
                                    Vector3? orientation = null, float length = 2.0f)
        {
            orientation ??= Vector3.forward;

            Vector3 direction = rotation * orientation.Value;

            Vector3 endPoint = start + direction * length;

            Vector3 upVector = rotation * Vector3.up;

            // degenerate case: up is nearly parallel to the direction of vector
            if (Vector3.Dot(direction.normalized, Vector3.up) > 0.99f)
            {
                // When the direction is within about 8 degrees of world up (dot above 0.99), the
                // cross product with a near-parallel up would shrink toward zero and normalize
                // badly, so world right is used instead.
                upVector = Vector3.right;
            }

            Vector3 perpendicularVector = Vector3.Cross(direction, upVector);
            Vector3 perpendicular1 = perpendicularVector.normalized;

            // Crossing the direction with the first perpendicular gives a third axis at right
            // angles to both, so the three drawn lines form a frame.
            perpendicularVector = Vector3.Cross(direction, perpendicular1);
            Vector3 perpendicular2 = perpendicularVector.normalized;

            Debug.DrawLine(start, endPoint, mainColor, duration);

            Vector3 perpendicular1Point = start + perpendicular1 * (length / 2);
            Vector3 perpendicular2Point = start + perpendicular2 * (length / 2);

            Debug.DrawLine(start, perpendicular1Point, Color.green, duration);
            Debug.DrawLine(start, perpendicular2Point, Color.blue, duration);
        }

        #endregion

        #region utils

        /// <summary>
        /// Color32 converts to a float Color, so this is (1, 100/255 ≈ 0.39, 0, 1), built anew on
        /// each access.
        /// </summary>
        public static Color Orange => new Color32(255, 100, 0, 255);

        public static bool GetLineIntersection(Vector3 p1, Vector3 d1, Vector3 p2, Vector3 d2, out Vector3 intersection,
                                               float epsilon = 0.1f)
        {
            intersection = Vector3.zero;

            // epsilon is compared with the squared length of the cross product, so this parallel
            // test also depends on how long d1 and d2 are.
            if (Vector3.Cross(d1, d2).sqrMagnitude < epsilon)
            {
                return false;
            }

            var p2_p1 = p2 - p1;
            float d1xd2Magnitude = Vector3.Cross(d1, d2).sqrMagnitude;
            float s = Vector3.Dot(Vector3.Cross(p2_p1, d2), Vector3.Cross(d1, d2)) / d1xd2Magnitude;
            intersection = p1 + (s * d1);

            return true;
        }

        #endregion

        #region route

        /// <summary>
        /// Puts the main rider's position at the given frame into the shared origin and returns the
        /// second component of GetRoutePosition, the rider's own sideways offset. The other route
        /// helpers subtract this value to get offsets relative to the rider.
        /// </summary>
        public static float GetMainRiderXOffset(float frame, ARSceneControllerEditor sceneController)
        {
            // trajectory to offsets
            var cameraPos =
                sceneController.Route.GetCameraPosition(sceneController.CurrentFrame) -
                ARSceneControllerEditor.CameraOriginOffset;

            Vector3 reference = sceneController.Route.GetMainRiderPosition(frame) - cameraPos;

            var (_, xOffset, _) = sceneController.GetRoutePosition(reference);

            return xOffset;
        }

        public static (float, float, float) GetMainRiderOffset(float frame, ARSceneControllerEditor sceneController)
        {
            // trajectory to offsets
            var cameraPos =
                sceneController.Route.GetCameraPosition(sceneController.CurrentFrame) -
                ARSceneControllerEditor.CameraOriginOffset;

            Vector3 reference = sceneController.Route.GetMainRiderPosition(frame) - cameraPos;

            // Same conversion as GetMainRiderXOffset, but it returns the whole (frame, xOffset,
            // yOffset) tuple.
            return sceneController.GetRoutePosition(reference);
        }

        /// <summary>
        /// Starts at the main rider's position at the frame and moves it xOffset along the
        /// trajectory's right axis. It then lowers the result by the route transformer's vertical
        /// offset, which is queried with the offset negated, and expresses it relative to the
        /// shared origin. Fractional frames are passed straight to the route.
        /// </summary>
        public static Vector3 GetPointOnSurface(float frame, float xOffset, ARSceneControllerEditor sceneController)
        {
            var arRoute = sceneController.Route;

            var cameraPos =
                arRoute.GetCameraPosition(sceneController.CurrentFrame) - ARSceneControllerEditor.CameraOriginOffset;

            Vector3 pos = arRoute.GetMainRiderPosition(frame);
            Quaternion orientation = arRoute.GetTrajectoryOrientation(frame);
            Vector3 xOffsetVector = orientation * Vector3.right * xOffset;

            return (pos + xOffsetVector - Vector3.up *
                RouteTransformerManager.VerticalOffsetOnTrajectory(frame, -xOffset)) - cameraPos;
        }

        /// <summary>
        /// Takes an offset in GetRoutePosition's terms and makes it relative to the rider first.
        /// For example, a rider at offset 1.5 and a requested 2.0 sample a point 0.5 to the rider's
        /// right.
        /// </summary>
        public static Vector3 GetPointOnSurfaceCameraSpace(float frame, float xOffset,
                                                           ARSceneControllerEditor sceneController)
        {
            float actualMainRiderOffset = GetMainRiderXOffset(frame, sceneController);
            return GetPointOnSurface(frame, xOffset - actualMainRiderOffset, sceneController);
        }

        /// <summary>
        /// Walks whole frames from floor(from), but at least 1, up to ceil(to) and FrameCount, both
        /// exclusive. It builds surface segments on the lane at the reference point's
        /// rider-relative offset and returns the first projection of point that lands inside a
        /// segment.
        /// </summary>
        public static Vector3 FindPointOnTrajectory(Vector3 point, Vector3 reference, float from, float to,
                                                    ARSceneControllerEditor sceneController)
        {
            Vector3 cachedHit = default;

            var (frame, xOffset, _) = sceneController.GetRoutePosition(reference);
            xOffset -= GetMainRiderXOffset(frame, sceneController);

            int fromInt = (int) Math.Floor(from);
            int toInt = (int) Math.Ceiling(to);

            for (int f = Math.Max(1, fromInt);
                 f < Math.Min(toInt, sceneController.Route.FrameCount);
                 f++)
            {
                Vector3 posFrameA = GetPointOnSurface(f - 1, xOffset, sceneController);
                Vector3 posFrameB = GetPointOnSurface(f, xOffset, sceneController);

                // The out value is written on every call. If no segment contains the projection,
                // the result is the projection onto the last segment tried, or zero when the loop
                // never runs.
                if (ProjectPointOnSegment(posFrameA, posFrameB, point, out cachedHit))
                {
                    break;
                }
            }

            return cachedHit;
        }

        /// <summary>
        /// Bisects fractional frames to find a surface point, on the reference point's lane, whose
        /// straight-line distance from reference equals distance within 0.01.
        /// </summary>
        public static Vector3 FindVectorOnTrajectoryInDistance(Vector3 reference, float distance,
                                                               ARSceneControllerEditor sceneController)
        {
            var (frame, xOffset, _) = sceneController.GetRoutePosition(reference);
            xOffset -= GetMainRiderXOffset(frame, sceneController);

            float distanceFrame = sceneController.GetFrame(frame, distance);
            // The window spans the reference frame and the frame GetFrame estimates for the
            // distance, padded by 10 frames on each side. Bisection only converges when the
            // distance from reference grows with frame across this window.
            float frameMin = Mathf.Min(frame, distanceFrame) - 10;
            float frameMax = Mathf.Max(frame, distanceFrame) + 10;

            Vector3 result = Vector3.zero;

            while (frameMax - frameMin > 0.01f)
            {
                float middleFrame = (frameMin + frameMax) / 2.0f;
                Vector3 middlePoint = GetPointOnSurface(middleFrame, xOffset, sceneController);
                float middleDistance = Vector3.Distance(reference, middlePoint);

                if (Mathf.Abs(middleDistance - distance) < 0.01f)
                {
                    result = middlePoint;
                    break;
                }

                if (middleDistance < distance)
                {
                    frameMin = middleFrame;
                }
                else
                {
                    frameMax = middleFrame;
                }

                // If the window narrows below 0.01 frames before the tolerance is met, the last
                // midpoint sampled is returned.
                result = middlePoint;
            }

            return result;
        }

        /// <summary>
        /// Draws range frames on each side of the frame reference maps to. It uses reference's
        /// yOffset and its xOffset minus the rider's offset.
        /// </summary>
        public static void DrawTrajectory(Vector3 reference, int range, ARSceneControllerEditor sceneController,
                                          Color color, float duration, bool onSurface = false)
        {
            var (frame, xOffset, yOffset) = sceneController.GetRoutePosition(reference);

            float mainRiderOffset = GetMainRiderXOffset(frame, sceneController);

            DrawTrajectory(xOffset - mainRiderOffset, yOffset, frame - range, frame + range, sceneController,
                color, duration, onSurface);
        }

        public static void DrawTrajectory(float xOffset, float yOffset, float from, float to,
                                          ARSceneControllerEditor sceneController, Color color, float duration,
                                          bool onSurface = false)
        {
            // The origin shift is computed once here and captured by GetPoint, so every segment is
            // shifted the same way.
            var offset =
                sceneController.Route.GetCameraPosition(sceneController.CurrentFrame)
                - ARSceneControllerEditor.CameraOriginOffset;

            // Off-surface points are the camera position at a whole frame plus (xOffset, yOffset),
            // rotated into the trajectory's orientation at that frame.
            Vector3 GetPoint(int frame)
            {
                Quaternion orientation = sceneController.Route.GetTrajectoryOrientation(frame);

                var cameraPos = sceneController.Route.GetCameraPositionAt(frame);
                var offsets = orientation * new Vector3(xOffset, yOffset, 0);

                return (cameraPos + offsets) - offset;
            }

            int fromInt = (int) Math.Floor(from);
            int toInt = (int) Math.Ceiling(to);

            // f starts at 1 because each segment joins frame f-1 to frame f. The last f is
            // FrameCount-1. A cross of size 0.05 marks the start of each segment.
            for (int f = Math.Max(1, fromInt);
                 f < Math.Min(toInt, sceneController.Route.FrameCount);
                 f++)
            {
                Vector3 framePos, framePosNext;

                if (onSurface)
                {
                    framePos = GetPointOnSurface(f - 1, xOffset, sceneController);
                    framePosNext = GetPointOnSurface(f, xOffset, sceneController);
                }
                else
                {
                    framePos = GetPoint(f - 1);
                    framePosNext = GetPoint(f);
                }

                Debug.DrawLine(framePos, framePosNext, color, duration);
                DrawCross(framePos, color, 0.05f, duration);
            }
        }

        public static Vector3 FindClosestPointOnTrajectory(Vector3 reference, ARSceneControllerEditor sceneController)
        {
            // the reason to use binary search instead of search
            // for the maximum range is  that based on the KML, the actual route maybe twist
            // thus we miss the actual closest point

            var (frame, xOffset, yOffset) = sceneController.GetRoutePosition(reference);

            // Unlike DrawTrajectory's helper, this one accepts fractional frames and recomputes
            // the origin shift on every call.
            Vector3 GetPoint(float frame)
            {
                Quaternion orientation = sceneController.Route.GetTrajectoryOrientation(frame);

                var cameraPos = sceneController.Route.GetCameraPosition(frame);
                var offsets = orientation * new Vector3(xOffset, yOffset, 0);

                return (cameraPos + offsets) - (sceneController.Route.GetCameraPosition(sceneController.CurrentFrame)
                                                - ARSceneControllerEditor.CameraOriginOffset);
            }

            // The search covers ±10 frames around the frame GetRoutePosition reports. Halving a
            // width of 20 below 0.01 takes about 11 iterations, so the loop always runs and sets
            // result.
            float frameMin = frame - 10;
            float frameMax = frame + 10;

            Vector3 result = Vector3.zero;

            while (frameMax - frameMin > 0.01f)
            {
                float middleFrame = (frameMin + frameMax) / 2.0f;
                Vector3 middlePoint = GetPoint(middleFrame);

                float previousFrame = middleFrame - 0.01f;
                float nextFrame = middleFrame + 0.01f;

                Vector3 previousPoint = GetPoint(previousFrame);
                Vector3 nextPoint = GetPoint(nextFrame);

                float middleDistance = Vector3.Distance(reference, middlePoint);
                float previousDistance = Vector3.Distance(reference, previousPoint);
                float nextDistance = Vector3.Distance(reference, nextPoint);

                // Distances at middle−0.01 and middle+0.01 act as a slope test. If the earlier
                // sample is the closest, the minimum lies below and the upper bound moves down. If
                // the later sample is closer than the middle, the lower bound moves up. Otherwise
                // the middle counts as a local minimum and the search stops.
                if (previousDistance < middleDistance && previousDistance < nextDistance)
                {
                    frameMax = middleFrame;
                    result = previousPoint;
                }
                else if (nextDistance < middleDistance)
                {
                    frameMin = middleFrame;
                    result = nextPoint;
                }
                else
                {
                    result = middlePoint;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// For 500 frames on each side of frame, draws the camera path and the main rider path as
        /// gray lines lasting 10 seconds. It then marks the camera position at the exact, possibly
        /// fractional, frame with a cross in the given color.
        /// </summary>
        public static void ShowFrame(float frame, SydenorLib.AR.ARRoute route, float currentFrame, Color color)
        {
            var cameraPos =
                route.GetCameraPosition(currentFrame) - ARSceneControllerEditor.CameraOriginOffset;

            int fromInt = (int) Math.Floor(frame) - 500;
            int toInt = (int) Math.Ceiling(frame) + 500;

            // This loop starts at 0 because each segment joins f to f+1, not f-1 to f.
            for (int f = Math.Max(0, fromInt); f < Math.Min(toInt, route.FrameCount); f++)
            {
                Vector3 posFrameA = route.GetCameraPosition(f) - cameraPos;
                Vector3 posFrameB = route.GetCameraPosition(f + 1) - cameraPos;

                Debug.DrawLine(posFrameA, posFrameB, Color.gray, 10.0f);

                Vector3 posRiderFrameA = route.GetMainRiderPosition(f) - cameraPos;
                Vector3 posRiderFrameB = route.GetMainRiderPosition(f + 1) - cameraPos;

                Debug.DrawLine(posRiderFrameA, posRiderFrameB, Color.gray, 10.0f);
            }

            DrawCross(route.GetCameraPosition(frame) - cameraPos, color, 0.2f, 10);
        }

        #endregion

        #region bounds

        public static void DrawCross(Vector3 position, float size = .5f, float duration = 0.5f)
        {
            DrawCross(position, Color.red, size, duration);
        }

        /// <summary>
        /// Draws three axis-aligned lines, each 2·size long, centred on position. The overload
        /// above uses red.
        /// </summary>
        public static void DrawCross(Vector3 position, Color color, float size = .5f, float duration = 0.5f)
        {
            Debug.DrawLine(position - Vector3.right * size, position + Vector3.right * size, color, duration);
            Debug.DrawLine(position - Vector3.up * size, position + Vector3.up * size, color, duration);
            Debug.DrawLine(position - Vector3.forward * size, position + Vector3.forward * size, color, duration);
        }

        public static void DrawBounds(Transform transform, Color color, float duration = 20.0f)
        {
            DrawBounds(VectorUtils.GetTransformedBoundsCorners(transform), color, duration);
        }

        /// <summary>
        /// Expects eight corners in this order: 0–3 form the bottom ring, 4–7 the top ring, and
        /// corner i sits below corner i+4. An empty array draws nothing, but a non-empty one must
        /// hold at least eight entries.
        /// </summary>
        public static void DrawBounds(Vector3[] corners, Color color, float duration = 20.0f)
        {
            if (corners.Length == 0)
            {
                return;
            }

            Debug.DrawLine(corners[0], corners[1], color, duration); // Front-bottom-left to Front-bottom-right
            Debug.DrawLine(corners[1], corners[2], color, duration); // Front-bottom-right to Back-bottom-right
            Debug.DrawLine(corners[2], corners[3], color, duration); // Back-bottom-right to Back-bottom-left
            Debug.DrawLine(corners[3], corners[0], color, duration); // Back-bottom-left to Front-bottom-left

            Debug.DrawLine(corners[4], corners[5], color, duration); // Front-top-left to Front-top-right
            Debug.DrawLine(corners[5], corners[6], color, duration); // Front-top-right to Back-top-right
            Debug.DrawLine(corners[6], corners[7], color, duration); // Back-top-right to Back-top-left
            Debug.DrawLine(corners[7], corners[4], color, duration); // Back-top-left to Front-top-left

            Debug.DrawLine(corners[0], corners[4], color, duration); // Front-bottom-left to Front-top-left
            Debug.DrawLine(corners[1], corners[5], color, duration); // Front-bottom-right to Front-top-right
            Debug.DrawLine(corners[2], corners[6], color, duration); // Back-bottom-right to Back-top-right
            Debug.DrawLine(corners[3], corners[7], color, duration); // Back-bottom-left to Back-top-left
        }

        public static void DrawBounds(Bounds bounds, Color color, float duration = 20.0f)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;

            // Corners are laid out in the order the array overload expects: the −y face is 0–3 and
            // the +y face is 4–7, each going around in the same direction.
            Vector3[] corners = new Vector3[8];
            corners[0] = center + new Vector3(-extents.x, -extents.y, -extents.z);
            corners[1] = center + new Vector3(extents.x, -extents.y, -extents.z);
            corners[2] = center + new Vector3(extents.x, -extents.y, extents.z);
            corners[3] = center + new Vector3(-extents.x, -extents.y, extents.z);

            corners[4] = center + new Vector3(-extents.x, extents.y, -extents.z);
            corners[5] = center + new Vector3(extents.x, extents.y, -extents.z);
            corners[6] = center + new Vector3(extents.x, extents.y, extents.z);
            corners[7] = center + new Vector3(-extents.x, extents.y, extents.z);

            Debug.DrawLine(corners[0], corners[1], color, duration);
            Debug.DrawLine(corners[1], corners[2], color, duration);
            Debug.DrawLine(corners[2], corners[3], color, duration);
            Debug.DrawLine(corners[3], corners[0], color, duration);

            Debug.DrawLine(corners[4], corners[5], color, duration);
            Debug.DrawLine(corners[5], corners[6], color, duration);
            Debug.DrawLine(corners[6], corners[7], color, duration);
            Debug.DrawLine(corners[7], corners[4], color, duration);

            Debug.DrawLine(corners[0], corners[4], color, duration);
            Debug.DrawLine(corners[1], corners[5], color, duration);
            Debug.DrawLine(corners[2], corners[6], color, duration);
            Debug.DrawLine(corners[3], corners[7], color, duration);
        }

        /// <summary>
        /// Returns a world-space axis-aligned box around the mesh's local bounds after lossyScale
        /// and rotation are applied. Without a MeshFilter or mesh, it logs an error and returns a
        /// zero-size box at the transform's position.
        /// </summary>
        public static Bounds GetTransformedBounds(Transform transform)
        {
            var meshFilter = transform.GetComponent<MeshFilter>();

            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                Debug.LogError("No MeshFilter or Mesh found on " + transform.name);
                return new Bounds(transform.position, Vector3.zero);
            }

            Bounds bounds = meshFilter.sharedMesh.bounds;

            Vector3 size = transform.lossyScale;
            Vector3 transformedCenter = transform.position + transform.rotation * Vector3.Scale(bounds.center, size);
            Vector3 scaledExtents = Vector3.Scale(bounds.extents, size);
            Vector3 axisX = transform.rotation * new Vector3(scaledExtents.x, 0, 0);
            Vector3 axisY = transform.rotation * new Vector3(0, scaledExtents.y, 0);
            Vector3 axisZ = transform.rotation * new Vector3(0, 0, scaledExtents.z);
            // Each world half-extent is the sum of the absolute components of the three rotated
            // local half-axes. For example, unit extents rotated 45° about y give (1.414, 1,
            // 1.414).
            Vector3 transformedExtents = new Vector3(
                Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
                Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
                Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z));

            // Bounds takes a full size, so the half-extents are doubled.
            return new Bounds(transformedCenter, transformedExtents * 2);
        }

        internal static bool ProjectPointOnSegment(Vector3 a, Vector3 b, Vector3 c,
                                                   out Vector3 projectedPoint1)
        {
            // Calculate the direction vector of line1
            var ab = b - a;

            // Calculate the vector from point A to point C
            var ac = c - a;

            // Calculate the dot product between ab and ac
            float dotProduct = Vector3.Dot(ab, ac);

            // Calculate the squared magnitude of ab
            float magnitudeSquared = ab.sqrMagnitude;

            // Calculate the parameter t
            float t = dotProduct / magnitudeSquared;

            // Calculate the projected point on line1
            projectedPoint1 = a + t * ab;

            // t between 0 and 1 means the foot of the perpendicular lies within the segment. The
            // point is written even when false is returned. When a equals b, t is NaN and the test
            // fails.
            return t is >= 0 and <= 1;
        }

        #endregion
    }
}
