/*
 * Static geometry helpers place and orient AR models along a route. They compute a model's
 * world-space mesh bounding box and give each corner a forward/right/up sign relative to an
 * orientation derived from the route. AlignBoundingBoxes uses those signs to pair the nearest
 * facing corners of two models. The helpers also project points onto the route's surface, working
 * in world space or relative to the camera at the scene's current frame. Orientation helpers strip
 * the model's stored data rotation and add a 180° yaw whenever the model faces against the
 * trajectory at its frame.
 */
using System;
using System.Linq;
using UnityEngine;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Route;
using SydenorLib.AR;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

namespace Utils
{
    public static class VectorUtils
    {
        /// <summary>
        /// Tests every one of the 8×8 corner pairs and keeps the shortest pair whose corners differ
        /// only in the forward sign while sharing the right and up signs, so each pair is one
        /// model's front face against the other's back. If no pair qualifies, or a model has no
        /// mesh and so no corners, both results stay at Vector3.zero.
        /// </summary>
        public static (Vector3, Vector3) AlignBoundingBoxes(ARModelEditor objectA, ARModelEditor objectB, ARSceneControllerEditor sceneController)
        {
            var cornersA = GetTransformedBoundsCorners(objectA.Instance.transform);
            var cornersB = GetTransformedBoundsCorners(objectB.Instance.transform);
            var closestDistance = float.PositiveInfinity;
            Vector3 closestCornerFromObjectA = Vector3.zero;
            Vector3 closestCornerFromObjectB = Vector3.zero;

            foreach (var cornerA in cornersA)
            {
                foreach (var cornerB in cornersB)
                {
                    // Each call recomputes the object's corners and orientation and throws if the
                    // corner is not found. This is safe here only because cornerA and cornerB come
                    // from the same corner lists.
                    var pointPositionTupleA = GetPointPositionTuple(cornerA, objectA, sceneController);
                    var pointPositionTupleB = GetPointPositionTuple(cornerB, objectB, sceneController);
                    var (xDiffA, yDiffA, zDiffA) = pointPositionTupleA;
                    var (xDiffB, yDiffB, zDiffB) = pointPositionTupleB;

                    if (xDiffA != xDiffB && yDiffA == yDiffB && zDiffA == zDiffB)
                    {
                        var distance = Vector3.Distance(cornerA, cornerB);
                        
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closestCornerFromObjectA = cornerA;
                            closestCornerFromObjectB = cornerB;
                        }
                    }
                }
            }

            return (closestCornerFromObjectA, closestCornerFromObjectB);
        }
        
        /// <summary>
        /// Finds the corner within 0.001 of the point, then returns whether it lies past the box
        /// center along forward, right and up, in that order. The names xSign, ySign and zSign map
        /// to those three axes, not to world x, y, z. A point on a center plane yields false, since
        /// the test is strictly greater than zero.
        /// </summary>
        public static (bool, bool, bool) GetPointPositionTuple(Vector3 point, ARModelEditor obj, ARSceneControllerEditor sceneController)
        {
            var cornersA = GetTransformedBoundsCorners(obj.Instance.transform);
            var forwardDirection = GetObjectForwardDirection(obj, sceneController.Route) * Vector3.forward;
            var objectRotation = Quaternion.LookRotation(forwardDirection, Vector3.up);
            var objectRight = objectRotation * Vector3.right;
            var objectUp = objectRotation * Vector3.up;
            // The center is the mean of the eight corners, which equals the transformed bounds
            // center.
            var center = cornersA.Aggregate(Vector3.zero, (sum, corner) => sum + corner) / cornersA.Length;

            foreach (var corner in cornersA)
            {
                const float tolerance = 0.001f;
                if (Vector3.Distance(point, corner) < tolerance)
                {
                    Vector3 relativePosition = corner - center;
                    bool xSign = Vector3.Dot(relativePosition, forwardDirection) > 0;
                    bool ySign = Vector3.Dot(relativePosition, objectRight) > 0;
                    bool zSign = Vector3.Dot(relativePosition, objectUp) > 0;
                    return (xSign, ySign, zSign);
                }
            }

            throw new InvalidOperationException("No corner matches the provided point within the tolerance.");
        }
        
        /// <summary>
        /// Scales the mesh-local bounds by lossyScale before rotating, so a non-uniformly scaled
        /// child under a rotated parent is approximated. For example, extents (1,2,3) with scale
        /// (2,1,1) give half-sizes (2,2,3). Corners 0–3 are the −y face and 4–7 the +y face, each
        /// listed in the same x/z order.
        /// </summary>
        public static Vector3[] GetTransformedBoundsCorners(Transform transform)
        {
            var mesh = transform.GetComponent<MeshFilter>();

            if (mesh == null || mesh.sharedMesh == null)
            {
                Debug.LogError("No MeshFilter or Mesh found on " + transform.name);
                return Array.Empty<Vector3>();
            }

            Bounds bounds = mesh.sharedMesh.bounds;
            Vector3[] corners = new Vector3[8];
            Quaternion rotation = transform.rotation;
            Vector3 scale = transform.lossyScale;
            Vector3 transformedCenter = transform.position + rotation * Vector3.Scale(bounds.center, scale);
            Vector3 transformedExtents = Vector3.Scale(bounds.extents, scale);
            corners[0] = transformedCenter + rotation * new Vector3(-transformedExtents.x, -transformedExtents.y, -transformedExtents.z);
            corners[1] = transformedCenter + rotation * new Vector3(transformedExtents.x, -transformedExtents.y, -transformedExtents.z);
            corners[2] = transformedCenter + rotation * new Vector3(transformedExtents.x, -transformedExtents.y, transformedExtents.z);
            corners[3] = transformedCenter + rotation * new Vector3(-transformedExtents.x, -transformedExtents.y, transformedExtents.z);
            corners[4] = transformedCenter + rotation * new Vector3(-transformedExtents.x, transformedExtents.y, -transformedExtents.z);
            corners[5] = transformedCenter + rotation * new Vector3(transformedExtents.x, transformedExtents.y, -transformedExtents.z);
            corners[6] = transformedCenter + rotation * new Vector3(transformedExtents.x, transformedExtents.y, transformedExtents.z);
            corners[7] = transformedCenter + rotation * new Vector3(-transformedExtents.x, transformedExtents.y, transformedExtents.z);
            return corners;
        }

        /// <summary>
        /// Returns the model position moved back and forward along its route-aligned forward axis.
        /// For a bounds center y of 0.5 and y extent of 1, GetZEdgeDistances returns (0.5, 1.5), so
        /// the min point lies 0.5 behind and the max point 1.5 ahead.
        /// </summary>
        public static (Vector3, Vector3) GetMinMaxVectors(ARModelEditor obj, ARRoute route)
        {
            var (minZ, maxZ) = GetZEdgeDistances(obj.Instance.gameObject);
            var objectRotation = GetObjectForwardDirection(obj, route);
            var objectPosition = obj.Instance.transform.position;
            var minVector = objectPosition - objectRotation * Vector3.forward * minZ;
            var maxVector = objectPosition + objectRotation * Vector3.forward * maxZ;
            return (minVector, maxVector);
        }

        /// <summary>
        /// Compares points by their z after undoing the rotation, which is the z in that rotation's
        /// frame. On ties the earliest point wins, because the comparisons are strict. A null or
        /// empty array logs an error and returns zero.
        /// </summary>
        public static Vector3 FindExtremeLocalZVector(Vector3[] points, Quaternion rotation,
            bool findLowest)
        {
            if (points == null || points.Length == 0)
            {
                Debug.LogError("The points array is null or empty.");
                return Vector3.zero;
            }

            var extremeVector = points[0];
            var extremeZ = findLowest ? float.MaxValue : float.MinValue;

            foreach (var point in points)
            {
                float localZ = Vector3.Dot(Quaternion.Inverse(rotation) * point, Vector3.forward);

                if ((findLowest && localZ < extremeZ) || (!findLowest && localZ > extremeZ))
                {
                    extremeZ = localZ;
                    extremeVector = point;
                }
            }

            return extremeVector;
        }
        
        /// <summary>
        /// Builds a look rotation along vector, with up taken as the cross product of vector and
        /// slopeVector, then reapplies the model's stored data rotation. A parallel vector and
        /// slope give a zero up vector.
        /// </summary>
        public static void AlignObjectToVector(ARModelEditor obj, Vector3 vector, Vector3 slopeVector, ARRoute route)
        {
            var objectUpDirection = Vector3.Cross(vector.normalized, slopeVector.normalized).normalized;
            var finalRotation = Quaternion.LookRotation(vector.normalized, objectUpDirection);
            var trajectoryOrientation = route.GetTrajectoryOrientation(obj.Frame);
            // This has to be read before the transform is written below, because the facing test
            // compares the trajectory with the model's previous rotation.
            var objectRotation =
                obj.Instance.transform.rotation * Quaternion.Inverse(Quaternion.Euler(obj.Data.Rotation.ToUnityVector()));
            var objectTransform = obj.Instance.transform;
            objectTransform.rotation = finalRotation * Quaternion.Euler((obj.Data.Rotation.ToUnityVector()));

            // When the old facing is at least 90° from the trajectory, a 180° yaw is inserted
            // before the data rotation. This keeps the model pointing the same way along the
            // route.
            if (AreQuaternionsMoreThan90DegreesApart(trajectoryOrientation, objectRotation))
                objectTransform.rotation = finalRotation * Quaternion.Euler(0, 180f, 0)
                                                         * Quaternion.Euler((obj.Data.Rotation.ToUnityVector()));
            else
                objectTransform.rotation = finalRotation * Quaternion.Euler(obj.Data.Rotation.ToUnityVector());
        }

        /// <summary>
        /// Expresses reference's lateral offset relative to the main rider, then walks consecutive
        /// frame pairs and projects point onto each segment of that offset line. It stops at the
        /// first segment where the projection falls inside the segment and lies closer than 3
        /// units.
        /// </summary>
        public static Vector3 FindPointOnTrajectory(Vector3 point, Vector3 reference, int from, int to,
            ARSceneControllerEditor sceneController)
        {
            var (frameIndex, xOffset, _) = sceneController.GetRoutePosition(reference, from, to);
            xOffset -= GetMainRiderXOffset(frameIndex, sceneController, from, to);
            Vector3 resultPointOnTrajectory = default;

            // Starting at 1 lets each step pair frame i−1 with i, and the upper bound keeps i
            // below FrameCount. If no segment qualifies, the last computed projection is returned,
            // or default if the loop never runs.
            for (int i = Math.Max(1, from); i < Math.Min(to, sceneController.Route.FrameCount); i++)
            {
                Vector3 start = GetPointOnSurfaceCameraSpace(i - 1, xOffset, sceneController);
                Vector3 end = GetPointOnSurfaceCameraSpace(i, xOffset, sceneController);

                if (ProjectPointOntoSegment(start, end, point, out resultPointOnTrajectory) &&
                    Vector3.Distance(point, resultPointOnTrajectory) < 3f)
                    break;
            }

            return resultPointOnTrajectory;
        }

        /// <summary>
        /// Places the camera at the scene's current frame, shifted by CameraOriginOffset, then
        /// takes the camera-to-rider vector at the given frame. It returns that vector's lateral
        /// offset, as reported by GetRoutePosition over the optional frame range.
        /// </summary>
        public static float GetMainRiderXOffset(float frame, ARSceneControllerEditor sceneController,
            int? startFrame = null, int? endFrame = null)
        {
            var cameraPosition = sceneController.Route.GetCameraPosition(sceneController.CurrentFrame) -
                                 ARSceneControllerEditor.CameraOriginOffset;
            var mainRiderPosition = sceneController.Route.GetMainRiderPosition(frame);
            var vectorToMainRider = mainRiderPosition - cameraPosition;

            var (_, xOffset, _) = sceneController.GetRoutePosition(vectorToMainRider, startFrame, endFrame);

            return xOffset;
        }

        /// <summary>
        /// Reduces xOffset by the horizontal (x/z) distance between the camera and the rider at
        /// this frame, then places the point on the surface. For a camera at (0,0,0), a rider at
        /// (3,5,4) and an xOffset of 7, the distance is 5 and the lateral offset used is 2.
        /// </summary>
        public static Vector3 GetPointOnSurfaceCameraSpace(float frame, float xOffset, ARRoute route)
        {
            Vector3 cameraPosition = route.GetCameraPosition(frame);
            Vector3 mainRiderPosition = route.GetMainRiderPosition(frame);
            Quaternion trajectoryOrientation = route.GetTrajectoryOrientation(frame);
            float rightDiff = UnityEngine.Vector2.Distance(new UnityEngine.Vector2(cameraPosition.x, cameraPosition.z),
                new UnityEngine.Vector2(mainRiderPosition.x, mainRiderPosition.z));
            xOffset -= rightDiff;

            return mainRiderPosition + trajectoryOrientation * Vector3.right * xOffset -
                   Vector3.up * RouteTransformerManager.VerticalOffsetOnTrajectory(frame, -xOffset);
        }

        /// <summary>
        /// Unlike the ARRoute overload, this one subtracts the camera position at the scene's
        /// current frame, not at the given frame. The result is a vector from that camera, which is
        /// why FindPointOnTrajectory can compare it with camera-relative points.
        /// </summary>
        public static Vector3 GetPointOnSurfaceCameraSpace(float frame, float xOffset,
            ARSceneControllerEditor sceneController)
        {
            var route = sceneController.Route;
            var cameraPosition = route.GetCameraPosition(sceneController.CurrentFrame) -
                                 ARSceneControllerEditor.CameraOriginOffset;
            var mainRiderPosition = route.GetMainRiderPosition(frame);
            var trajectoryOrientation = route.GetTrajectoryOrientation(frame);

            return mainRiderPosition + trajectoryOrientation * Vector3.right * xOffset -
                   Vector3.up * RouteTransformerManager.VerticalOffsetOnTrajectory(frame, -xOffset) - cameraPosition;
        }

        /// <summary>
        /// Shifts the rider position sideways along the trajectory's right axis. It then lowers the
        /// point by the route's vertical offset, which is looked up with the negated lateral
        /// offset.
        /// </summary>
        public static Vector3 GetPointOnSurface(float frame, float xOffset, ARRoute route)
        {
            var mainRiderPosition = route.GetMainRiderPosition(frame);
            var trajectoryOrientation = route.GetTrajectoryOrientation(frame);

            return mainRiderPosition + trajectoryOrientation * Vector3.right * xOffset -
                   Vector3.up * RouteTransformerManager.VerticalOffsetOnTrajectory(frame, -xOffset);
        }
        
        private static bool AreQuaternionsMoreThan90DegreesApart(Quaternion a, Quaternion b)
        {
            // Convert quaternions to forward direction vectors
            var forwardA = a * Vector3.forward;
            var forwardB = b * Vector3.forward;

            // Calculate the dot product of the direction vectors
            var dotProduct = Vector3.Dot(forwardA.normalized, forwardB.normalized);

            // If the dot product is less than or equal to 0, the angle is 90 degrees or more
            return dotProduct <= 0.0;
        }
        
        /// <summary>
        /// Returns a rotation, not a direction; callers multiply it by Vector3.forward. The stored
        /// data rotation is removed first, then a 180° yaw is added when the result opposes the
        /// trajectory at the model's frame.
        /// </summary>
        public static Quaternion GetObjectForwardDirection(ARModelEditor obj, ARRoute route)
        {
            var trajectoryOrientation = route.GetTrajectoryOrientation(obj.Frame);
            var objectRotation = obj.Instance.transform.rotation * Quaternion.Inverse(Quaternion.Euler(obj.Data.Rotation.ToUnityVector()));

            if (AreQuaternionsMoreThan90DegreesApart(trajectoryOrientation, objectRotation))
                objectRotation *= Quaternion.Euler(0, 180f, 0);

            return objectRotation;
        }

        /// <summary>
        /// Reads the mesh's y-axis bounds, scaled by lossyScale, and returns the distances below
        /// and above the pivot. The first value is negated, so it is positive when the bottom lies
        /// below the pivot.
        /// </summary>
        private static (float, float) GetZEdgeDistances(GameObject go)
        {
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            var bounds = mesh.bounds;
            var scale = go.transform.lossyScale;
            var scaledExtents = Vector3.Scale(bounds.extents, scale);
            var center = Vector3.Scale(bounds.center, scale);
            var maxZ = center.y + scaledExtents.y;
            var minZ = center.y - scaledExtents.y;

            return (-minZ, maxZ);
        }

        /// <summary>
        /// Computes the parameter t of Q's projection onto the line P1→P2 and reports whether it
        /// lies within the segment. The projected point is always written, even when t is outside
        /// [0,1]. If P1 equals P2, t is NaN and the method returns false.
        /// </summary>
        internal static bool ProjectPointOntoSegment(Vector3 P1, Vector3 P2, Vector3 Q, out Vector3 projectedPoint1)
        {
            Vector3 PQ = Q - P1;
            Vector3 PR = P2 - P1;
            float dotProduct = Vector3.Dot(PQ, PR);
            float magnitudeSquared = PR.sqrMagnitude;
            float t = dotProduct / magnitudeSquared;
            projectedPoint1 = P1 + t * PR;

            return t >= 0 && t <= 1;
        }
    }
}
