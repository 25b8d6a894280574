/*
 * Turns one step of a drag gesture into edits of AR models placed along a route, and returns undo
 * history steps for those edits. Callers fill a Context with the camera, the screen rays before
 * and after the drag, a pivot position, the route's orientation and converters between route
 * distance and frame. The helper measures the drag along one axis or in screen space and changes
 * PositionOffset, Frame, RotationOffset or Scale. Each edit method first backs up state and
 * applies the change. It returns null with no analytics when the computed change is empty;
 * otherwise it reports the edited model count and pairs each backup with its edited model in a
 * HistoryModifyStep.
 */
using System;
using System.Linq;
using Sydenor.UI.Analytics;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.Backend.AR
{
    public class ARModelManipulationHelper
    {
        /// <summary>
        /// Per-drag input that callers rebuild for each call; the two rays are intersected with
        /// planes built here to turn pointer motion into world-space motion.
        /// </summary>
        public struct Context
        {
            public Camera Camera;
            /// <summary>
            /// Route distance of the camera; the free Z moves scale a model's distance measured
            /// from this value.
            /// </summary>
            public float CameraRouteDistance;
            /// <summary>
            /// Pivot point: every edit plane in this class passes through it, and camera distance
            /// is measured to it.
            /// </summary>
            public Vector3 Position;
            /// <summary>
            /// Route distance of the selection, read here only by MultiModelFreeMoveZ in place of a
            /// per-model distance.
            /// </summary>
            public float Distance;
            public Ray RayBefore; // Screen ray before relative transformation
            public Ray RayAfter; // Screen ray after relative transformation
            /// <summary>
            /// Route orientation at the edit point; its right, up and forward axes are the world
            /// directions matched to PositionOffset x, y and to Frame changes.
            /// </summary>
            public Quaternion TrajectoryOrientation;
            /// <summary>
            /// Free rotation turns 0.5 of this into 360 degrees; free scaling uses the sum of x and
            /// y as a change of factor.
            /// </summary>
            public Vector2 RelativeDelta; // Relative from [-1,+1] screen tap delta
            /// <summary>
            /// Z moves convert Frame to distance, add the offset and convert back with
            /// DistanceToFrame, so motion along the route is stored in Frame, not in
            /// PositionOffset.
            /// </summary>
            public Func<float, float> FrameToDistance;
            public Func<float, float> DistanceToFrame;
            public Func<Vector3, (float x, float y, float z)> RelativeRoutePosition;
            /// <summary>
            /// Invoked by SingleModelFreeMoveXY after the move when snap is set.
            /// </summary>
            public Action<Object.ARModelEditor> SnapToTerrain;
        }

        private readonly IUiAnalyticsManager analytics;
        /// <summary>
        /// Bound on the sine of the camera's elevation above a rotation plane; below 0.1 (about 5.7
        /// degrees) GetIsolatedRotation switches to the screen-space fallback.
        /// </summary>
        private const float SteepAngleLimit = 0.1f;
        /// <summary>
        /// Degrees per unit of projected world-space drag in the fallback rotation.
        /// </summary>
        private const float SteepAngleRotateSpeed = 15f;
        /// <summary>
        /// Degrees per RelativeDelta unit in free rotation; divided by 720 it gives 1, so scaling
        /// adds the raw delta sum.
        /// </summary>
        private const float FreeRotationScreenspaceSensitivity = 720f;
        public const float YMovementSensitivity = 5f;

        public ARModelManipulationHelper(IUiAnalyticsManager analytics)
        {
            this.analytics = analytics;
        }

        #region Single

        /// <summary>
        /// X and Y measure the drag along the route's right and up axes and add it to the matching
        /// PositionOffset component. Z turns the drag into extra route distance and stores the
        /// result as a new Frame. Any other axis leaves the model as it was and yields null.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelManipulatorMove(ManipulatorAxis axis, Object.ARModelEditor model,
            Context context)
        {
            var before = model.Backup();

            switch (axis)
            {
                case ManipulatorAxis.X:
                    var moveX = GetIsolatedMovement(context.TrajectoryOrientation * Vector3.right, context); // move along x
                    model.PositionOffset += Vector3.right * moveX;
                    break;

                case ManipulatorAxis.Y:
                    var moveY = GetIsolatedMovement(context.TrajectoryOrientation * Vector3.up, context); // move along y
                    model.PositionOffset += Vector3.up * moveY;
                    break;

                case ManipulatorAxis.Z:
                    var trajectoryZ = context.TrajectoryOrientation * Vector3.forward;
                    // move along z
                    model.Frame = context.DistanceToFrame(context.FrameToDistance(model.Frame)
                                                          + GetIsolatedMovement(trajectoryZ, context));
                    break;
            }

            // Comparing with the backup also catches a zero result from GetIsolatedMovement, for
            // example when a ray misses the edit plane.
            if (before.Frame == model.Frame && before.PositionOffset == model.PositionOffset)
                return null; // Changes was rejected

            analytics.SendModelMoveInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }

        /// <summary>
        /// Measures the angle around the model's own transform axes and right-multiplies
        /// RotationOffset, so the turn happens in the model's local frame. The Multi variant turns
        /// about shared route axes instead.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelManipulatorRotate(ManipulatorAxis axis, Object.ARModelEditor model,
            Context context)
        {
            var before = model.Backup();

            Quaternion rotation;
            switch (axis)
            {
                case ManipulatorAxis.X:
                    var angleX = GetIsolatedRotation(model.Instance.transform.right, context); // rotate around x
                    rotation = Quaternion.Euler(Vector3.right * angleX);
                    break;

                case ManipulatorAxis.Y:
                    var angleY = GetIsolatedRotation(model.Instance.transform.up, context); // rotate around y
                    rotation = Quaternion.Euler(Vector3.up * angleY);
                    break;

                case ManipulatorAxis.Z:
                    // rotate around z
                    var angleZ = GetIsolatedRotation(model.Instance.transform.forward, context);
                    rotation = Quaternion.Euler(Vector3.forward * angleZ);
                    break;

                default:
                    rotation = Quaternion.identity;
                    break;
            }

            // Unity's quaternion equality tolerates tiny differences, so a near-zero angle counts
            // as no change and RotationOffset is not touched.
            if (rotation == Quaternion.identity) return null;
            model.RotationOffset = model.RotationOffset * rotation;

            analytics.SendModelRotateInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }

        /// <summary>
        /// Per-axis scaling reads the drag along the model's own transform axes and adds it to one
        /// Scale component. Other axes than X, Y, Z and All change nothing and return null.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelManipulatorScale(ManipulatorAxis axis, Object.ARModelEditor model,
            Context context)
        {
            var before = model.Backup();

            switch (axis)
            {
                case ManipulatorAxis.X:
                    var moveX = GetIsolatedMovement(model.Instance.transform.right, context); // scale X
                    model.Scale += Vector3.right * moveX;
                    break;

                case ManipulatorAxis.Y:
                    var moveY = GetIsolatedMovement(model.Instance.transform.up, context); // scale Y
                    model.Scale += Vector3.up * moveY;
                    break;

                case ManipulatorAxis.Z:
                    var moveZ = GetIsolatedMovement(model.Instance.transform.forward, context); // scale Z
                    model.Scale += Vector3.forward * moveZ;
                    break;

                case ManipulatorAxis.All:
                    // The factor is 1, so deltas of 0.1 and 0.05 add 0.15 to each of the three
                    // components.
                    model.Scale += (context.RelativeDelta.x + context.RelativeDelta.y) * (FreeRotationScreenspaceSensitivity / 720f)
                                   * Vector3.one;
                    break;
            }

            if (model.Scale == before.Scale) return null;

            analytics.SendModelScaleInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }

        /// <summary>
        /// Moves the model in a plane that faces along the route and passes through the model's
        /// current world position. The hit difference of the two rays, projected on the route's
        /// right and up axes, goes into PositionOffset x and y.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelFreeMoveXY(Object.ARModelEditor model, Context context, bool snap)
        {
            var before = model.Backup();

            var planeNormal = context.TrajectoryOrientation * Vector3.back;
            var plane = new Plane(planeNormal, model.Instance.transform.position);

            // Unity's Plane.Raycast fails for a ray parallel to the plane or one that meets it
            // behind its origin; then nothing moves.
            if (plane.Raycast(context.RayAfter, out var enterAfter) && plane.Raycast(context.RayBefore, out var enterBefore))
            {
                var pointAfter = context.RayAfter.GetPoint(enterAfter);
                var pointBefore = context.RayBefore.GetPoint(enterBefore);

                var delta = pointAfter - pointBefore;
                var dirX = context.TrajectoryOrientation * Vector3.right;
                var dirY = context.TrajectoryOrientation * Vector3.up;

                var projX = Vector3.Dot(delta, dirX);
                var projY = Vector3.Dot(delta, dirY);

                model.PositionOffset += Vector3.right * projX + Vector3.up * projY;

                // Snapping runs after the offset is added and may change it again; the comparison
                // below sees the combined result.
                if (snap) context.SnapToTerrain(model);
            }

            if (before.PositionOffset == model.PositionOffset) return null;

            analytics.SendModelMoveInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }

        /// <summary>
        /// Scales the model's distance ahead of the camera instead of adding a fixed amount, so far
        /// models move more per drag.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelFreeMoveZ(Object.ARModelEditor model, Context context)
        {
            var before = model.Backup();

            // Example: camera at 100, model at 120, RelativeDelta.y 0.05 gives 0.5, and the new
            // distance is 100 + 20 × 1.5 = 130.
            var movementDelta = context.RelativeDelta.y * 10f;

            var relativeRouteDistance = context.CameraRouteDistance;
            var relativeModelDist = context.FrameToDistance(model.Frame) - relativeRouteDistance;

            // A model at the camera's own distance has a relative distance of 0 and does not move;
            // RelativeDelta.y of -0.1 gives factor 0 and puts the model at the camera's distance.
            model.Frame = context.DistanceToFrame(relativeRouteDistance + relativeModelDist * (1f + movementDelta));

            if (before.Frame == model.Frame) return null;

            analytics.SendModelMoveInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }

        /// <summary>
        /// Left-multiplying turns the model about the parent frame's up axis, not its own;
        /// RelativeDelta.x 0.1 gives -72 degrees.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelFreeRotateY(Object.ARModelEditor model, Context context)
        {
            var before = model.Backup();

            var angleX = context.RelativeDelta.x * -FreeRotationScreenspaceSensitivity;
            var rotation = Quaternion.Euler(Vector3.up * angleX);

            model.RotationOffset = rotation * model.RotationOffset;

            if (before.RotationOffset == model.RotationOffset) return null;

            analytics.SendModelRotateInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }
        
        /// <summary>
        /// Vector3.left with the negated sensitivity means RelativeDelta.y 0.1 gives +72 degrees
        /// around x.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelFreeRotateX(Object.ARModelEditor model, Context context)
        {
            var before = model.Backup();

            var angleX = context.RelativeDelta.y * -FreeRotationScreenspaceSensitivity;
            var rotation = Quaternion.Euler(Vector3.left * angleX);

            model.RotationOffset = rotation * model.RotationOffset;

            if (before.RotationOffset == model.RotationOffset) return null;

            analytics.SendModelRotateInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }

        /// <summary>
        /// Multiplies all Scale components by one factor: a delta sum of -0.2 gives 0.8.
        /// </summary>
        public ARModelsController.HistoryModifyStep SingleModelFreeScale(Object.ARModelEditor model, Context context)
        {
            var before = model.Backup();

            model.Scale *= 1f + (context.RelativeDelta.x + context.RelativeDelta.y) * (FreeRotationScreenspaceSensitivity / 720f);

            if (before.Scale == model.Scale) return null;

            analytics.SendModelScaleInteractionEventAsync(1).AsyncCall();
            return new ARModelsController.HistoryModifyStep(before, model);
        }

        #endregion

        #region Multi
        /// <summary>
        /// Measures once and applies the same shift to every model. X and Y go to PositionOffset.
        /// For each model, its own Frame is converted to distance, offsetZ is added and the sum is
        /// converted back; for X and Y moves offsetZ is 0.
        /// </summary>
        public ARModelsController.HistoryModifyStep[] MultiModelManipulatorMove(ManipulatorAxis axis, System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context)
        {
            // Backups are taken before any change. stateBefore[i] is paired with the i-th model of
            // a later enumeration, so the collection must enumerate in the same order both times.
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            var offsetXY = Vector3.zero;
            var offsetZ = 0f;
            switch (axis)
            {
                case ManipulatorAxis.X:
                    {
                        var moveX = GetIsolatedMovement(context.TrajectoryOrientation * Vector3.right, context); // move along x
                        offsetXY = Vector3.right * moveX;
                        break;
                    }
                case ManipulatorAxis.Y:
                    {
                        var moveY = GetIsolatedMovement(context.TrajectoryOrientation * Vector3.up, context); // move along y
                        offsetXY = Vector3.up * moveY;
                        break;
                    }
                case ManipulatorAxis.Z:
                    {
                        var trajectoryZ = context.TrajectoryOrientation * Vector3.forward;
                        offsetZ = GetIsolatedMovement(trajectoryZ, context);
                        break;
                    }
            }

            if (offsetXY == Vector3.zero && offsetZ == 0f)
                return null; // Changes was rejected

            // Select is lazy: the models are changed only when ToArray runs at the return, after
            // the analytics call.
            var toApply = models.Select((x, i) =>
            {
                x.PositionOffset += offsetXY;
                x.Frame = context.DistanceToFrame(context.FrameToDistance(x.Frame) + offsetZ);
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            // An empty collection passes the check above, reports a count of 0 and returns an
            // empty array.
            analytics.SendModelMoveInteractionEventAsync(models.Count).AsyncCall();
            return toApply.ToArray();
        }

        /// <summary>
        /// Measures around the route's axes and left-multiplies each RotationOffset, so all
        /// selected models turn by the same angle about shared axes.
        /// </summary>
        public ARModelsController.HistoryModifyStep[] MultiModelManipulatorRotate(ManipulatorAxis axis, System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context)
        {
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            Quaternion rotate;
            switch (axis)
            {
                case ManipulatorAxis.X:
                    {
                        // rotate around x
                        var angleX = GetIsolatedRotation(context.TrajectoryOrientation * Vector3.right, context);
                        rotate = Quaternion.Euler(Vector3.right * angleX);
                        break;
                    }
                case ManipulatorAxis.Y:
                    {
                        // rotate around y
                        var angleY = GetIsolatedRotation(context.TrajectoryOrientation * Vector3.up, context);
                        rotate = Quaternion.Euler(Vector3.up * angleY);
                        break;
                    }
                case ManipulatorAxis.Z:
                    {
                        // rotate around z
                        var angleZ = GetIsolatedRotation(context.TrajectoryOrientation * Vector3.forward, context);
                        rotate = Quaternion.Euler(Vector3.forward * angleZ);
                        break;
                    }
                default:
                    {
                        rotate = Quaternion.identity;
                        break;
                    }
            }

            if (rotate == Quaternion.identity) return null;

            var toApply = models.Select((x, i) =>
            {
                x.RotationOffset = rotate * x.RotationOffset;
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            analytics.SendModelRotateInteractionEventAsync(models.Count).AsyncCall();

            return toApply.ToArray();
        }


        /// <summary>
        /// Axes come from the route orientation rather than from any one model. direction is set
        /// for the three single axes, and All uses Vector3.one instead.
        /// </summary>
        public ARModelsController.HistoryModifyStep[] MultiModelManipulatorScale(ManipulatorAxis axis, System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context)
        {
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            var scaleAmount = 0f;
            var direction = Vector3.right;
            switch (axis)
            {
                case ManipulatorAxis.X:
                    {
                        // scale X
                        var directionX = context.TrajectoryOrientation * Vector3.right;
                        scaleAmount = GetIsolatedMovement(directionX, context);
                        direction = Vector3.right;
                        break;
                    }
                case ManipulatorAxis.Y:
                    {
                        // scale Y
                        var directionY = context.TrajectoryOrientation * Vector3.up;
                        scaleAmount = GetIsolatedMovement(directionY, context);
                        direction = Vector3.up;
                        break;
                    }
                case ManipulatorAxis.Z:
                    {
                        // scale Z
                        var directionZ = context.TrajectoryOrientation * Vector3.forward;
                        scaleAmount = GetIsolatedMovement(directionZ, context);
                        direction = Vector3.forward;
                        break;
                    }
                case ManipulatorAxis.All:
                    {
                        scaleAmount = (context.RelativeDelta.x + context.RelativeDelta.y) * (FreeRotationScreenspaceSensitivity / 720f);
                        break;
                    }
            }

            // An unknown axis leaves scaleAmount at 0 and so returns null.
            if (scaleAmount == 0f) return null;

            var toApply = models.Select((x, i) =>
            {
                if (axis == ManipulatorAxis.All)
                    x.Scale += scaleAmount * Vector3.one;
                else
                    x.Scale += direction * scaleAmount;
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            analytics.SendModelScaleInteractionEventAsync(models.Count).AsyncCall();
            return toApply.ToArray();
        }

        /// <summary>
        /// The plane passes through context.Position instead of a model's position. Its normal
        /// points forward rather than back, which does not change where rays hit it.
        /// </summary>
        public ARModelsController.HistoryModifyStep[] MultiModelFreeMoveXY(System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context, bool snap)
        {
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            var positionOffset = Vector3.zero;
            var planeNormal = context.TrajectoryOrientation * Vector3.forward;
            var plane = new Plane(planeNormal, context.Position);

            if (plane.Raycast(context.RayAfter, out var enterAfter) && plane.Raycast(context.RayBefore, out var enterBefore))
            {
                var pointAfter = context.RayAfter.GetPoint(enterAfter);
                var pointBefore = context.RayBefore.GetPoint(enterBefore);

                var delta = pointAfter - pointBefore;
                var dirX = context.TrajectoryOrientation * Vector3.right;
                var dirY = context.TrajectoryOrientation * Vector3.up;

                var projX = Vector3.Dot(delta, dirX);
                var projY = Vector3.Dot(delta, dirY);

                positionOffset = Vector3.right * projX + Vector3.up * projY;
            }

            if (positionOffset == Vector3.zero)
                return null; // Changes was rejected

            var toApply = models.Select((x, i) =>
            {
                x.PositionOffset += positionOffset;
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            analytics.SendModelMoveInteractionEventAsync(models.Count).AsyncCall();
            return toApply.ToArray();
        }

        /// <summary>
        /// Scales the gap between the camera and context.Distance, then adds the same difference to
        /// every model, so the models keep their spacing along the route.
        /// </summary>
        public ARModelsController.HistoryModifyStep[] MultiModelFreeMoveZ(System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context)
        {
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            var movementDelta = context.RelativeDelta.y * 10f;

            var relativeRouteDistance = context.CameraRouteDistance;
            var relativeModelDist = context.Distance - relativeRouteDistance;

            // Example: camera at 100, Distance 120, RelativeDelta.y 0.05 give movementDelta 0.5
            // and movementZ = 20 × 0.5 = 10.
            var relativeDistNext = relativeModelDist * (1f + movementDelta);
            var movementZ = relativeDistNext - relativeModelDist;

            if (movementZ == 0f)
                return null; // Changes was rejected

            var toApply = models.Select((x, i) =>
            {
                x.Frame = context.DistanceToFrame(context.FrameToDistance(x.Frame) + movementZ);
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            analytics.SendModelMoveInteractionEventAsync(models.Count).AsyncCall();
            return toApply.ToArray();
        }

        public ARModelsController.HistoryModifyStep[] MultiModelFreeRotateY(System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context)
        {
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            // Vector2.up converts implicitly to (0, 1, 0), so this is the same yaw as the single
            // version, applied to each model in the parent frame.
            var angle = Vector2.up;
            var angleX = context.RelativeDelta.x * -FreeRotationScreenspaceSensitivity;
            var rotate = Quaternion.Euler(angle * angleX);

            if (rotate == Quaternion.identity)
                return null; // Changes was rejected

            var toApply = models.Select((x, i) =>
            {
                x.RotationOffset = rotate * x.RotationOffset;
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            analytics.SendModelRotateInteractionEventAsync(models.Count).AsyncCall();
            return toApply.ToArray();
        }
        
        public ARModelsController.HistoryModifyStep[] MultiModelFreeRotateX(System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context)
        {
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            // Vector2.left converts to (-1, 0, 0); RelativeDelta.y 0.1 gives +72 degrees around x
            // for every model.
            var angle = Vector2.left;
            var angleX = context.RelativeDelta.y * -FreeRotationScreenspaceSensitivity;
            var rotate = Quaternion.Euler(angle * angleX);

            if (rotate == Quaternion.identity)
                return null; // Changes was rejected

            var toApply = models.Select((x, i) =>
            {
                x.RotationOffset = rotate * x.RotationOffset;
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            analytics.SendModelRotateInteractionEventAsync(models.Count).AsyncCall();
            return toApply.ToArray();
        }

        public ARModelsController.HistoryModifyStep[] MultiModelFreeScale(System.Collections.Generic.ICollection<Object.ARModelEditor> models, Context context)
        {
            var stateBefore = models.Select(x => x.Backup()).ToArray();

            // A delta sum of exactly 0 gives 1 and returns null; otherwise each model's Scale is
            // multiplied by the same factor.
            var scaleMultiplier = 1f + (context.RelativeDelta.x + context.RelativeDelta.y) * (FreeRotationScreenspaceSensitivity / 720f);

            if (scaleMultiplier == 1f)
                return null; // Changes was rejected

            var toApply = models.Select((x, i) =>
            {
                x.Scale *= scaleMultiplier;
                return new ARModelsController.HistoryModifyStep(stateBefore[i], x);
            });

            analytics.SendModelScaleInteractionEventAsync(models.Count).AsyncCall();
            return toApply.ToArray();
        }

        /// <summary>
        /// Returns the signed world distance the drag covers along editAxis, or 0 when it can't be
        /// measured. The plane contains editAxis and turns toward the camera as far as it can, so
        /// the rays meet it at a usable angle.
        /// </summary>
        private static float GetIsolatedMovement(Vector3 editAxis, Context context)
        {
            editAxis.Normalize();
            var cameraToObject = context.Position - context.Camera.transform.position;

            // Since we are working with a ray, it's a good idea to deal with a plane in place instead of what we work with
            // Here is how we're duing it:
            // 1. CrossProduct between editAxis (a-axis we move along) and cameraToObject (vector from camera to object)
            // 2. CrossProduct between editAxis and result of p1
            // 3. Use p2 and editedPosition to form a plane where we have an editAxis and its projection
            // 4. Calculate where Camera's rays hit this plane
            // 5. Calculate distance between enterAfter and enterBefore
            // 6. Then we can use dot product between that distance and a unit vector of editAxis to get how much to move object
            var right = Vector3.Cross(editAxis, cameraToObject).normalized;
            // If the camera looks straight along editAxis, the cross products are zero and the
            // plane has no normal. Raycast then fails and the result is 0.
            var normal = Vector3.Cross(editAxis, right).normalized;
            var editPlane = new Plane(normal, context.Position);

            // Hits more than 100 units along either ray are dropped as well, which discards far,
            // near-grazing intersections.
            if (!editPlane.Raycast(context.RayAfter, out var enterAfter) ||
                !editPlane.Raycast(context.RayBefore, out var enterBefore) ||
                enterAfter > 100f || enterBefore > 100f)
            {
                return 0f;
            }

            var pointAfter = context.RayAfter.GetPoint(enterAfter);
            var pointBefore = context.RayBefore.GetPoint(enterBefore);

            // Only motion along editAxis counts: hits 0.3 apart along it and 0.2 across it return
            // 0.3.
            return Vector3.Dot(pointAfter - pointBefore, editAxis);
        }

        /// <summary>
        /// Returns the signed angle in degrees, from -180 to 180, that the drag sweeps around
        /// editAxis through context.Position.
        /// </summary>
        private static float GetIsolatedRotation(Vector3 editAxis, Context context)
        {
            editAxis.Normalize();

            var editPlane = new Plane(editAxis, context.Position);
            var camDistance = Vector3.Distance(context.Camera.transform.position, context.Position);

            // To make it easier to rotate something we're looking at at a steep angle horizontally, we're considering it differently
            // when we're actually looking at it from an angle
            if (Mathf.Abs(editPlane.GetDistanceToPoint(context.Camera.transform.position)) / camDistance < SteepAngleLimit)
            {
                return GetIsolatedRotationSharpAngle(editAxis, context);
            }

            if (!editPlane.Raycast(context.RayAfter, out var enterAfter) ||
                !editPlane.Raycast(context.RayBefore, out var enterBefore))
            {
                return 0f;
            }

            // Both hits are taken relative to the pivot, so SignedAngle measures how far the
            // pointer turned around it. Going from the pivot's right to its up is ±90 depending on
            // editAxis.
            var before = context.RayBefore.GetPoint(enterBefore) - context.Position;
            var after = context.RayAfter.GetPoint(enterAfter) - context.Position;

            var angle = Vector3.SignedAngle(before, after, editAxis);

            return angle;
        }

        /// <summary>
        /// Fallback for planes seen almost edge-on. It measures the drag on a plane facing the
        /// camera and projects it on the direction in which points turn about editAxis.
        /// </summary>
        private static float GetIsolatedRotationSharpAngle(Vector3 editAxis, Context context)
        {
            var right = context.Camera.transform.forward.normalized;
            // The normal is the camera's forward vector, so this plane is parallel to the screen
            // and passes through the pivot.
            var editPlane = new Plane(right, context.Position);

            if (!editPlane.Raycast(context.RayAfter, out var enterAfter) ||
                !editPlane.Raycast(context.RayBefore, out var enterBefore))
            {
                return 0f;
            }

            var pointAfter = context.RayAfter.GetPoint(enterAfter);
            var pointBefore = context.RayBefore.GetPoint(enterBefore);

            // Screen space movement
            var delta = pointAfter - pointBefore; // Basically a screenspace vector

            // Create a clockwise perpendicular line from world position on screenspace
            var objScreen = (context.Camera.transform.position - context.Position).normalized;
            // perp is perpendicular to both editAxis and the view line. In the steep case those
            // two are nearly perpendicular, so perp is close to unit length.
            var perp = Vector3.Cross(editAxis, objScreen);

            // Projection of screenspace movement on the clockwise perpendicular
            var angle = Vector2.Dot(delta, perp) * SteepAngleRotateSpeed; // SteepAngleRotateSpeed is a multiplier

            // Vector2.Dot converts both vectors to Vector2, so only their world x and y enter the
            // product; a projected drag of 0.2 gives 3 degrees.
            return angle;
        }
        #endregion
    }
}
