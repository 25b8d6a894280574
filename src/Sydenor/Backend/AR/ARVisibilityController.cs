/*
 * Turns mouse input in the AR editor view into visibility key-point edits along a route, plus
 * lateral drags of a rider helper model. Hovering raycasts the scene: it highlights a helper or an
 * existing point, or it puts a preview point in sceneController.TempVisibilityPoint. A press
 * commits that preview, and later drags change the dragged point's visibility or distance. Every
 * committed change is recorded in a History, so undo and redo replay it, and the key-point
 * subcontrollers built in Init keep selection and clipboard state. Init must run before any input
 * handler, because every handler uses the scene controller, history or AllPoints it sets up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sydenor.UI;
using Sydenor.UI.Analytics;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.KeyPoints;
using Sydenor.TransformationTools;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.Backend.AR
{
    public class ARVisibilityController : MonoBehaviour, IArControl
    {
        public event Action HistoryChanged;

        public event Action PointsChanged;

        public event Action<CursorStyle> PointerManipulation;

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private const float RaycastDistance = 100;
        /// <summary>
        /// Layer bitmask for physics hits on editable objects. Only layer 11 is tested in
        /// ObjectAtPosition.
        /// </summary>
        private const int RaycastMask = 1 << 11;
        /// <summary>
        /// Layer bitmask (layer 9) for the ground raycast that places preview points in OnHover.
        /// </summary>
        private const int RaycastEnvironmentMask = 1 << 9;

        /// <summary>
        /// Visibility values are clamped to this range by the left-button drag in OnDrag.
        /// </summary>
        public const float VisibilityMinValue = 0;
        public const float VisibilityMaxValue = 350f;

        private ARSceneControllerEditor sceneController;
        private History<ARSceneControllerEditor> history;

        /// <summary>
        /// Static, so every controller instance passes the same list to AllPoints.LoadClipboard in
        /// Init.
        /// </summary>
        private static List<(ARPositionedObject, float)> persistentClipboard = new List<(ARPositionedObject, float)>();
        private ARObject hoverObject;
        private ARObject draggedObject;
        /// <summary>
        /// Setting this also updates the outline hover highlight. Code that must skip the highlight
        /// writes the hoverObject field directly.
        /// </summary>
        public ARObject HoverObject
        {
            get { return hoverObject; }
            set
            {
                hoverObject = value;
                ObjectOutlineController.SetHover(hoverObject);
            }
        }

        public KeyPointSubcontroller<ARVisibilityModel, float> VisibilityPoints { get; private set; }

        public MetaKeyPointSubcontroller AllPoints { get; private set; }

        private IUiAnalyticsManager analytics;

        public void Init(ARSceneControllerEditor sceneController, ARScenePositionController positioningController, IUiAnalyticsManager analytics)
        {
            this.analytics = analytics;
            this.sceneController = sceneController;

            // The helper is added to the scene before the history exists, so no history step
            // records it.
            sceneController.AddHelper(new ARVisibilityBarrierHelperModel());
            history = new History<ARSceneControllerEditor>(sceneController, analytics);
            history.HistoryChanged += ()=>
            {
                HistoryChanged?.Invoke();
            };
            // Runs after each undo or redo, when the restored points may no longer match the
            // current selection.
            history.OnStepAction += () =>
            {
                // When using undo/redo, guarantee unified selection state.
                AllPoints.SanitizeSelection();
                PointsChanged?.Invoke();

            };

            // Wires the generic key-point controller to visibility models. Frames and route
            // distances are converted through the scene controller. Add, modify and remove go to
            // the private methods below, which also send analytics. Each edit builds its matching
            // visibility history step and pushes it into the shared history.
            VisibilityPoints = new KeyPointSubcontroller<ARVisibilityModel, float>
            {
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,
                GetPoints = () => sceneController.GetVisibilityPoints().ToList(),
                CurrentDistance = () => sceneController.CursorDistance,
                CurrentState = (float distance) => sceneController.GetVisibilityDistance(
                                                        sceneController.GetFrame(distance)
                                                    ),
                PointParams = (ARVisibilityModel point) => point.Visibility,
                JumpToDistance = positioningController.SeekDistance,
                PointAdd = AddPointInternal,
                PointModify = ModifyPointInternal,
                PointCreation = (float data) =>
                {
                    return new ARVisibilityModel
                    {
                        Visibility = data,
                    };
                },
                PointModification = (float data, ARVisibilityModel point) => { point.Visibility = data; },
                PointRemove = RemovePointInternal,

                HistoryAdd = (ARVisibilityModel point) => new HistoryAddVisibilityStep(point),
                HistoryRemove = (ARVisibilityModel point) => new HistoryRemoveVisibilityStep(point),
                HistoryModify = (ARVisibilityModel before, ARVisibilityModel after) => new HistoryModifyVisibilityStep(before, after),
                HistoryPush = (HistoryStep<ARSceneControllerEditor> step) => history.Record(step),
            };

            // Aggregate controller over VisibilityPoints. Selection, jumping and clipboard calls
            // go through it, and its Changed event is forwarded as PointsChanged.
            AllPoints = new MetaKeyPointSubcontroller(
                VisibilityPoints
            )
            {
                FrameCount = () => sceneController.FrameCount,
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,
                CurrentDistance = () => sceneController.CursorDistance,
                JumpToDistance = positioningController.SeekDistance,
                HistoryPush = (HistoryStep<ARSceneControllerEditor> step) => history.Record(step),
            };

            AllPoints.Changed += ()=>
            {
                PointsChanged?.Invoke();
            };

            AllPoints.LoadClipboard(persistentClipboard);
        }


        /// <summary>
        /// Picks up the object under the pointer for dragging and commits any pending preview point
        /// as a real one.
        /// </summary>
        public void OnDown(Vector2 relativePos, MouseButton button)
        {
            ARObject dragged = HoverObject;
            if (dragged == null)
            {
                // means we are not dragging anything
                if (draggedObject is ARObject draggedObj && draggedObj.Instance is ARRiderHelperModelScript)
                {
                    // slight hack: if we dragged a temporary "tape measure", unselect it
                    draggedObject = null;
                    ObjectOutlineController.SetSelection();
                    AllPoints.SelectPoints();
                }
                PointerManipulation?.Invoke(CursorStyle.Default);
            }
            else
            {
                // Pressing the object that is already dragged changes nothing. A new object
                // becomes the selection and the drag target, and its hover highlight is cleared.
                if (draggedObject != dragged)
                {
                    AllPoints.SelectPoints(dragged.Id);

                    draggedObject = dragged;
                    HoverObject = null;
                    ObjectOutlineController.SetHover(null, null);
                    ObjectOutlineController.SetSelection(dragged);
                }
            }

            // OnHover leaves a preview here when the pointer is over free ground near the track.
            ARVisibilityModel point = sceneController.TempVisibilityPoint;
            if (point != null)
            {
                // The preview is copied before being committed, and the preview slot is cleared
                // first so it is no longer drawn as a preview.
                ARVisibilityModel visibilityModel = point.Backup();
                sceneController.TempVisibilityPoint = null;
                sceneController.AddVisibilityPoint(visibilityModel);
                _ = analytics
                        .SendVisibilityAddMainKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(visibilityModel.Frame))
                        .AsyncCall();

                history.Record(new HistoryAddVisibilityStep(visibilityModel));
                HoverObject = visibilityModel;
                AllPoints.SelectPoints(visibilityModel.Id);
                ObjectOutlineController.SetSelection(visibilityModel);

                //slight hack: allow instant dragging if the point was just added
                draggedObject = visibilityModel;
            }

            PointerManipulation?.Invoke(HoverObject == null ? CursorStyle.Default : CursorStyle.Pointer);

        }


        public void SetOverrideVisibility(bool value)
        {
            sceneController.ModelsController.SetOverrideVisibility(value);
        }

        /// <summary>
        /// Double-clicking an object that is an ARPositionedObject moves the route cursor to it.
        /// Any other hit only ends the current drag.
        /// </summary>
        public void OnDoubleClick(Vector2 relativePos, MouseButton button)
        {
            draggedObject = null;
            ARObject obj = ObjectAtPosition(relativePos);
            if (obj is not ARPositionedObject arPosObj)
                return;

            AllPoints.JumpToPoint(arPosObj);
        }

        //AR control implementation
        public void OnClick(Vector2 relativePos, MouseButton button)
        {
            OnHover(relativePos);

            if (hoverObject == null)
            {
                ObjectOutlineController.SetSelection();
                draggedObject = null;
                AllPoints.SelectPoints();
            }
        }

        /// <summary>
        /// Resolves the pointer in four stages: a helper object, then a ground hit near the track,
        /// then an existing point within 1 m, otherwise a new preview point. The cursor style is
        /// set for each.
        /// </summary>
        public void OnHover(Vector2 relativePos)
        {
            ARObject returnedObject = ObjectAtPosition(relativePos);

            PointerManipulation?.Invoke(
                returnedObject == null ? CursorStyle.Default : CursorStyle.Pointer
            );

            // A helper under the pointer wins over ground placement and removes any preview.
            if (returnedObject is not null)
            {
                HoverObject = returnedObject;

                sceneController.TempVisibilityPoint = null;
                return;
            }
            
            Ray ray = sceneController.ARCamera.ViewportPointToRay(relativePos);
            // The ground ray starts 0.25 world units lower than the camera ray.
            ray.origin += new Vector3(0, -0.25f, 0f);
            if (!Physics.Raycast(ray, out RaycastHit hit, RaycastDistance, RaycastEnvironmentMask))
            {
                sceneController.TempVisibilityPoint = null;
                HoverObject = null;
                return;
            }

            (float frame, float offset, float _) = sceneController.GetRoutePosition(hit.point);

            // Do not allow to put a point far off the track
            if (Mathf.Abs(offset) > 0.6f
                || sceneController.GetDistance(frame) - sceneController.TargetDistance > 50)
            {
                sceneController.TempVisibilityPoint = null;
                HoverObject = null;
                return;
            }


            // if we are hovering the point, set that
            ARVisibilityModel visibilityPoint = sceneController.GetVisibilityPoints().ToList().MinBy(x => Mathf.Abs(sceneController.GetDistance(x.Frame) - sceneController.GetDistance(frame)));

            // Visibility points should never be closer than 1 meter - visualization otherwise overlaps
            if (visibilityPoint is not null && Mathf.Abs(sceneController.GetDistance(visibilityPoint.Frame) - sceneController.GetDistance(frame)) < 1f)
            {
                sceneController.TempVisibilityPoint = null;
                HoverObject = visibilityPoint;
                PointerManipulation?.Invoke(CursorStyle.Link);
                return;
            }

            HoverObject = null;
            // The preview starts at the visibility the current curve already has at that frame, so
            // committing it leaves the curve unchanged at that spot.
            float visibility = sceneController.GetVisibilityDistance(frame);

            sceneController.TempVisibilityPoint = new ARVisibilityModel
            {
                Frame = frame,
                Visibility = visibility
            };
            
            PointerManipulation?.Invoke(CursorStyle.Add);
        }

        public void OnLeave()
        {
            // Clears the preview when the pointer leaves the view, so OnDown later has nothing to
            // commit.
            sceneController.TempVisibilityPoint = null;
        }

        public void OnDrag(Vector2 relativePos, Vector2 relativeDelta, MouseButton button)
        {
            // Only left and right drags act, and only when the drag target has a scene instance.
            if (
                (button != MouseButton.LeftMouse && button != MouseButton.RightMouse) ||
                (draggedObject?.Instance == null)
            )
                return;

            Ray rayNow = sceneController.ARCamera.ViewportPointToRay(relativePos);
            Ray rayBefore = sceneController.ARCamera.ViewportPointToRay(relativePos-relativeDelta);

            // The orientation at the current frame turns local axes into the route's frame.
            Quaternion relativeOrientation = sceneController.GetTrajectoryOrientation(sceneController.CurrentFrame);


            // Measures how far the pointer moved along one local axis in world units. The plane
            // contains the rotated axis and, through the two cross products, is turned as far as
            // possible to face the camera. Both rays are intersected with it, and the difference
            // of the hits is projected onto the axis.
            float GetIsolatedMovement(Vector3 axis)
            {
                Vector3 axisRotated = relativeOrientation * axis;

                Vector3 cameraDirection = draggedObject.Instance.transform.position - sceneController.ARCamera.transform.position;
                Vector3 normal1 = Vector3.Cross(axisRotated, cameraDirection);
                Vector3 normal2 = Vector3.Cross(axisRotated, normal1);

                Plane plane = new Plane(normal2.normalized, draggedObject.Instance.transform.position);
                
                if (plane.Raycast(rayNow, out float distanceNow) && plane.Raycast(rayBefore, out float distanceBefore))
                {
                    // Hits farther than 100 along a ray count as no movement.
                    if (distanceNow > RaycastDistance || distanceBefore > RaycastDistance)
                    {
                        // sometimes planes can flip around and end up behind or almost parallel to the ray direction.
                        // this is a hacky measure to cap the distance to avoid sudden changes
                        return 0f;
                    }
                    Vector3 posNow = rayNow.GetPoint(distanceNow);
                    Vector3 posBefore = rayBefore.GetPoint(distanceBefore);

                    return Vector3.Dot(posNow - posBefore, axisRotated);
                }
                return 0f;
            }

            // A rider helper only moves sideways along the route's local x axis.
            if (draggedObject.Instance is ARRiderHelperModelScript)
            {
                float xMovement = GetIsolatedMovement(Vector3.right);
                sceneController.ChangeVisibilityRidersOffset(xMovement);
            }
            else
            {
                ARVisibilityModel visibilityModelDrag = (ARVisibilityModel)draggedObject;
                // Two copies of the model: the before copy stays as it was for history and
                // analytics, and only the after copy is edited.
                ARVisibilityModel visibilityModelBefore = visibilityModelDrag.Backup();
                ARVisibilityModel visibilityModelAfter = visibilityModelDrag.Backup();
                if (button == MouseButton.LeftMouse)
                {
                    // Horizontal movement is a viewport fraction, so a full-width drag spans the
                    // whole 0–350 range. Example: delta 0.1 adds 35, and 340 + 35 is clamped to
                    // 350.
                    var change = relativeDelta.x * VisibilityMaxValue;
                    visibilityModelAfter.Visibility = Mathf.Clamp(visibilityModelAfter.Visibility + change, VisibilityMinValue, VisibilityMaxValue);
                }
                else
                {
                    // Vertical drag scales the point's distance ahead of the cursor. Equal moves
                    // up and down cancel out: dy 0.02 gives m 0.1 and factor 1.1, and dy −0.02
                    // gives 1/1.1 ≈ 0.909. A point 40 m ahead with factor 1.1 moves to 44 m ahead.
                    float movement = relativeDelta.y * 5;
                    // delta that will be applied to the dragged point as a multiplier
                    float movementFactor = movement >= 0 ? 1 + movement : 1 / (1 - movement);

                    // limit vertical movement between cursor and the end of the trajectory
                    float currentDistance = sceneController.CurrentDistance;
                    float distance = sceneController.GetDistance(visibilityModelDrag.GetCorrectFrame()) - currentDistance;

                    visibilityModelAfter.Frame = sceneController.GetFrame(currentDistance + (distance * movementFactor));
                }

                // Calls ModifyPointInternal through the subcontroller delegate set in Init.
                VisibilityPoints.PointModify(visibilityModelDrag.Id, visibilityModelAfter, visibilityModelBefore);

                // Every drag event records a step. History.Record merges it into the previous step
                // only if that step's TryConsolidate accepts it.
                history.Record(new HistoryModifyVisibilityStep(visibilityModelBefore, visibilityModelAfter));
            }
        }
        
        /// <summary>
        /// A rider helper is deselected when its drag ends, so the next drag needs a fresh press on
        /// it. A dragged visibility point stays selected.
        /// </summary>
        public void OnDragEnd(Vector2 relativePos, MouseButton button)
        {
            if (draggedObject is ARObject draggedObj && draggedObj.Instance is ARRiderHelperModelScript)
            {
                // slight hack: if we dragged a temporary "tape measure", unselect it
                ObjectOutlineController.SetSelection();
                draggedObject = null;
                AllPoints.SelectPoints();
            }
        }

        /// <summary>
        /// Only hits on layer 11 whose parent script is a rider helper give a result, looked up by
        /// ObjectId. Any other hit, or a missing script, gives null.
        /// </summary>
        private ARObject ObjectAtPosition(Vector2 relativePos)
        {
            Ray ray = sceneController.ARCamera.ViewportPointToRay(relativePos);
            if (Physics.Raycast(ray, out RaycastHit hit, RaycastDistance, RaycastMask))
            {
                ARObjectScript obj = hit.collider.gameObject.GetComponentInParent<ARObjectScript>();

                if (obj is not ARRiderHelperModelScript)
                    return null;

                return sceneController.GetHelper(obj.ObjectId);
            }
            return null;
        }

        static bool IsInHierarchy(Transform target, Transform parent)
        {
            if (target == null || parent == null) return false;

            Transform current = target.transform;
            while (current != null)
            {
                if (current == parent)
                {
                    return true;
                }
                current = current.parent;
            }
            return false;
        }

        public bool CanUndo() => history.CanUndo;
        public bool CanRedo() => history.CanRedo;

        public void Undo() => history.Undo();
        public void Redo() => history.Redo(); 

        /// <summary>
        /// Used by the key-point subcontroller for programmatic adds. Distances sent to analytics
        /// are truncated to whole units.
        /// </summary>
        private void AddPointInternal(ARVisibilityModel point)
        {
            sceneController.AddVisibilityPoint(point);
            _ = analytics
                .SendVisibilityAddMainKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame))
                .AsyncCall();
        }

        private void RemovePointInternal(ARVisibilityModel point)
        {
            sceneController.RemoveObject(point.Id);
            _ = analytics
                .SendVisibilityDeleteMainKeyInteractionEventAsync((int)sceneController.Route.GetDistanceForFrame(point.Frame))
                .AsyncCall();
        }

        /// <summary>
        /// Applies the new model under the given id. An edit event is sent only when visibility
        /// changed, so frame-only moves from a right-button drag send none.
        /// </summary>
        private void ModifyPointInternal(Guid guid, ARVisibilityModel pointNow, ARVisibilityModel pointBefore)
        {
            sceneController.ModifyVisibilityPoint(guid, pointNow);
            if (!Mathf.Approximately(pointBefore.Visibility, pointNow.Visibility))
            {
                _ = analytics
                    .SendVisibilityEditMainKeyInteractionEventAsync(
                        pointBefore.Visibility,
                        pointNow.Visibility,
                        (int)sceneController.Route.GetDistanceForFrame(pointNow.Frame))
                    .AsyncCall();
            }
        }
    }
}
