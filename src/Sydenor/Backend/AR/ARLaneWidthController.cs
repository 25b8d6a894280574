/*
 * Edits lane-width key points in an AR scene view. Hovering either picks a handle on an existing
 * point or places a temporary preview point at the route position under the cursor, and a press
 * commits that preview as a real point. A left drag moves a handle sideways to change Left/Right,
 * a right drag scales the selected points' distance from the current distance, and the mouse wheel
 * grows or shrinks both sides together. Input callbacks only update ARInputHandler and draggedObj,
 * and Update consumes NeedsManipulationUpdate at most once per frame. Init must run before Update,
 * because it creates the input handler, the History and the subcontrollers that every other method
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.KeyPoints;
using Sydenor.Backend.AR.Object;
using Sydenor.TransformationTools;
using Sydenor.UI;
using Sydenor.UI.Analytics;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.Backend.AR
{
    // ReSharper disable once ClassNeverInstantiated.Global
#pragma warning disable CS0660, CS0661
    public class ARLaneWidthController : MonoBehaviour
#pragma warning restore CS0660, CS0661
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Maximum ray length for both picking raycasts, and also the cap on plane-hit distances
        /// while dragging.
        /// </summary>
        private const float RaycastDistance = 100;
        /// <summary>
        /// Layer 11 bit mask, used only by ObjectAtPosition to hit existing key-point objects.
        /// </summary>
        private const int RaycastMask = 1 << 11;
        /// <summary>
        /// Layer 9 bit mask, used by OnHover to find the ground point where a new key point could
        /// go.
        /// </summary>
        private const int RaycastEnvironmentMask = 1 << 9;
        /// <summary>
        /// Upper clamp for Left and Right; the lower clamp of -4 is written inline in each method.
        /// </summary>
        public const float WidthMaxValue = 5;
        /// <summary>
        /// Smallest allowed Left + Right sum; edits that would go below it are corrected or
        /// rejected.
        /// </summary>
        public const float WidthMinRange = 1;

        /// <summary>
        /// Width change per wheel unit, so one notch with y = 1 adds 0.1 to both sides.
        /// </summary>
        private const float MouseScrollStep = 0.1f;

        /// Runtime shared, but resets on project close
        private static List<(ARPositionedObject obj, float frame)> persistentClipboard = new List<(ARPositionedObject obj, float frame)>();

        private ARPositionedObject hoverObject;
        /// <summary>
        /// The setter clears any handle highlight by passing a null sub-object; use SetHover to
        /// highlight a specific handle.
        /// </summary>
        public ARPositionedObject HoverObject
        {
            get => hoverObject;
            set
            {
                hoverObject = value;
                ObjectOutlineController.SetHover(hoverObject, null);
            }
        }

        /// <summary>
        /// Sets the hovered point without going through the property, so the given handle object is
        /// the one outlined.
        /// </summary>
        public void SetHover(ARPositionedObject obj, GameObject subObject)
        {
            hoverObject = obj;
            ObjectOutlineController.SetHover(obj, subObject);
        }

        public ARControllerInputHandler ARInputHandler { get; private set; }

        public event Action? HistoryChanged;
        public event Action? PointsChanged;
        public event Action<CursorStyle>? PointerManipulation;

        private IUiAnalyticsManager analytics;

        public KeyPointSubcontroller<ARLaneWidthModel, (float left, float right)> WidthPoints { get; private set; }

        public MetaKeyPointSubcontroller AllPoints { get; private set; }

        private ARScenePositionController positioningController;

        /// <summary>
        /// Point and handle that a left drag acts on; set by OnHover, reset to (null, Right) after
        /// a double-click or drag end; a null point makes OnDrag do nothing.
        /// </summary>
        private (ARLaneWidthModel widthPoint, ARLaneWidthModel.Handle handle) draggedObj;
        private ARSceneControllerEditor sceneController;
        private History<ARSceneControllerEditor> history;

        /// <summary>
        /// Wires the history, both subcontrollers and the input handler; the subcontroller
        /// delegates read sceneController and positioningController, so both must already be
        /// usable.
        /// </summary>
        public void Init(ARSceneControllerEditor sceneController, ARScenePositionController positioningController, IUiAnalyticsManager analytics)
        {
            this.analytics = analytics;
            this.sceneController = sceneController;
            this.positioningController = positioningController;
            history = new History<ARSceneControllerEditor>(sceneController, analytics);
            history.HistoryChanged += () => { HistoryChanged?.Invoke(); };
            // Undo or redo can remove points that are still selected, so the selection is
            // sanitized before listeners are told about the change.
            history.OnStepAction += () =>
            {
                AllPoints.SanitizeSelection();
                PointsChanged?.Invoke();
            };

            // Adapter that lets the generic key-point logic read, create, modify and remove
            // lane-width points; its add, modify and remove go through the Internal methods, which
            // also send analytics.
            WidthPoints = new KeyPointSubcontroller<ARLaneWidthModel, (float left, float right)>
            {
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,
                GetPoints = () => sceneController.GetLaneWidthPoints().ToList(),

                CurrentDistance = () => sceneController.CursorDistance,
                CurrentState = distance => sceneController.GetLaneWidth(sceneController.GetFrame(distance)),
                PointParams = point => (point.Left, point.Right),
                JumpToDistance = positioningController.SeekDistance,
                PointAdd = AddPointInternal,
                PointModify = ModifyPointInternal,
                PointCreation = data => new ARLaneWidthModel {Left = data.left, Right = data.right},
                PointModification = (data, point) =>
                {
                    point.Left = data.left;
                    point.Right = data.right;
                },
                PointRemove = point => { RemovePointInternal(point); },
                HistoryAdd = point => new HistoryAddWidthStep(point),
                HistoryRemove = point => new HistoryRemoveWidthStep(point),
                HistoryModify = (before, after) => new HistoryModifyWidthStep(before, after),
                HistoryPush = step => { history.Record(step); }
            };

            // Aggregates the width points only and owns selection, clipboard, jumping and
            // temporary-frame preview.
            AllPoints = new MetaKeyPointSubcontroller(new[] {WidthPoints})
            {
                FrameCount = () => sceneController.FrameCount,
                FrameToDistance = sceneController.GetDistance,
                DistanceToFrame = sceneController.GetFrame,

                CurrentDistance = () => sceneController.CursorDistance,
                JumpToDistance = positioningController.SeekDistance,
                HistoryPush = step => { history.Record(step); }
            };

            AllPoints.Changed += () => { PointsChanged?.Invoke(); };
            // Restores the static clipboard list into AllPoints.
            AllPoints.LoadClipboard(persistentClipboard);

            ARInputHandler = new ARControllerInputHandler();
            ARInputHandler.OnDownAction += OnDown;
            ARInputHandler.OnDoubleClickAction += OnDoubleClick;
            ARInputHandler.OnLeaveAction += OnLeave;
            // Drag end ignores the handler's arguments and confirms whatever the selection holds.
            ARInputHandler.OnDragEndAction += (v, b) => OnDragEnd();
            // RegisterCallbacks unsubscribes first, so calling Init again does not subscribe
            // twice.
            RegisterCallbacks();
        }

        /// <summary>
        /// Clamps both sides to [-4, WidthMaxValue], then enforces the minimum sum by pushing up
        /// the side that was not reduced. Example: the point has Left 2 and Right 1, and the
        /// request is (0.2, 0.5). The sum 0.7 is below 1 and left fell below 2, so right becomes
        /// max(0.5, 1 - 0.2) = 0.8.
        /// </summary>
        public void ModifyWidthKeyPoint(Guid guid, float frame, float left, float right)
        {
            var point = sceneController.GetLaneWidthPoints().FirstOrDefault(x => x.Id == guid);
            if (point is null)
            {
                Debug.LogWarning($"Trying to modify object that doesn't exist");
                return;
            }
            
            left = Mathf.Clamp(left, -4f, WidthMaxValue);
            right = Mathf.Clamp(right, -4f, WidthMaxValue);

            if (left + right < WidthMinRange)
            {
                if (left < point.Left)
                    right = Mathf.Clamp(right, WidthMinRange - left, WidthMaxValue);
                else
                    left = Mathf.Clamp(left, WidthMinRange - right, WidthMaxValue);
            }

            // The result is applied through WidthPoints together with the given frame, not written
            // to the scene directly.
            WidthPoints.ChangePoint(guid, frame, (left, right));
        }

        /// <summary>
        /// Adds the deltas to the stored widths; an unknown guid is silently ignored here, while
        /// ModifyWidthKeyPoint logs a warning.
        /// </summary>
        public void ModifyWidthKeyPointRelative(Guid guid, float frame, float leftDelta, float rightDelta)
        {
            var point = sceneController.GetLaneWidthPoints().FirstOrDefault(x => x.Id == guid);
            if (point is not null)
            {
                ModifyWidthKeyPoint(guid, frame, point.Left + leftDelta, point.Right + rightDelta);
            }
        }

        public void OnDoubleClick(Vector2 relativePos, MouseButton button)
        {
            // Clears the drag target first so a drag that follows the double-click cannot move a
            // handle.
            draggedObj = (null!, ARLaneWidthModel.Handle.Right);

            var (hit, _) = ObjectAtPosition(relativePos);
            if (hit == null)
                return;

            AllPoints.JumpToPoint(hit);
        }

        /// <summary>
        /// Selects the hovered point, or clears the selection, and commits any preview point from
        /// OnHover as a real point with its own history step.
        /// </summary>
        public void OnDown(Vector2 relativePos, MouseButton button)
        {
            if (HoverObject != null)
            {
                AllPoints.SelectPoints(new[] {HoverObject.Id});
                AllPoints.SanitizeSelection();
            }
            else
                AllPoints.SelectPoints(new Guid[0]);

            var tempWidthPoint = sceneController.TempWidthPoint;
            if (tempWidthPoint != null)
            {
                // The committed point is built with Backup() and stored, and the preview reference
                // is then cleared so it is not drawn or committed twice.
                var newPoint = tempWidthPoint.Backup();
                sceneController.TempWidthPoint = null;
                sceneController.AddLaneWidthPoint(newPoint);

                history.Record(new HistoryAddWidthStep(newPoint));

                HoverObject = newPoint;
                // Only the point is filled in; the handle was already chosen by OnHover, so a drag
                // right after the press resizes the new point.
                draggedObj.widthPoint = newPoint;
                AllPoints.SelectPoints(new[] {newPoint.Id});
                analytics.SendLaneDefinitionAddKeyInteractionEventAsync((int) sceneController.Route.GetDistanceForFrame(newPoint.Frame));
            }

            // Every selected point starts with TemporaryFrame set to its Frame, which a right drag
            // can shift and OnDragEnd later confirms.
            foreach (var point in AllPoints.SelectedPoints.Select(sceneController.GetLaneWidthPoint))
            {
                point.TemporaryFrame = point.Frame;
            }

            PointerManipulation?.Invoke(HoverObject == null ? CursorStyle.Add : CursorStyle.Link);
        }

        private void Update()
        {
            // The wheel is ignored during a drag so scroll steps and drag steps cannot interleave
            // on the same point.
            if (ARInputHandler.State != ARControllerInputHandler.ManipulationState.Dragging)
                MouseScroll();

            // The flag is cleared before it is handled, so each request is processed once even if
            // the handler returns early.
            if (!ARInputHandler.NeedsManipulationUpdate) return;
            ARInputHandler.NeedsManipulationUpdate = false;

            if (ARInputHandler.State == ARControllerInputHandler.ManipulationState.Hovering)
            {
                if (!ARInputHandler.CursorPosition.HasValue) return;
                OnHover(ARInputHandler.CursorPosition.Value);
            }
            else if (ARInputHandler.State == ARControllerInputHandler.ManipulationState.Dragging)
            {
                if (!ARInputHandler.CursorPosition.HasValue || !ARInputHandler.CursorDelta.HasValue || !ARInputHandler.MouseButton.HasValue)
                    return;

                var delta = ARInputHandler.CursorDelta.Value;
                // The delta is zeroed once taken, so the same movement is not applied again on the
                // next frame.
                ARInputHandler.CursorDelta = Vector2.zero;
                OnDrag(ARInputHandler.CursorPosition.Value, delta, ARInputHandler.MouseButton.Value);
            }
        }

        private void MouseScroll()
        {
            // A zero delta returns before any raycast, so frames without wheel input cost nothing.
            var scroll = Input.mouseScrollDelta.y * MouseScrollStep;
            if (scroll == 0)
                return;

            if (ARInputHandler.CursorPosition is not {} mousePos)
                return;

            // ObjectAtPosition only returns lane-width points or null, which is why this cast
            // holds.
            var point = (ARLaneWidthModel?) ObjectAtPosition(mousePos).obj;
            if (point is null)
                return;

            var before = point.Backup();
            var after = point.Backup();

            var left = Mathf.Clamp(point.Left + scroll, -4f, WidthMaxValue);
            var right = Mathf.Clamp(point.Right + scroll, -4f, WidthMaxValue);
            // Unlike a drag, an edit that would go below WidthMinRange is dropped entirely instead
            // of being corrected.
            if (left + right < WidthMinRange)
                return;

            after.Left = left;
            after.Right = right;
            // Scene change and history step are made directly, so each wheel step is its own
            // undoable modification.
            sceneController.ModifyLaneWidthPoint(after.Id, after);

            history.Record(new HistoryModifyWidthStep(before, after));
            PointsChanged?.Invoke();
        }

        /// <summary>
        /// Over an existing point, highlights it and chooses the handle from the hit collider.
        /// Otherwise, works out from the ground hit which handle zone the cursor is in and either
        /// snaps to a nearby point or shows a preview point.
        /// </summary>
        public void OnHover(Vector2 relativePos)
        {
            var (obj, subObject) = ObjectAtPosition(relativePos);
            PointerManipulation?.Invoke(obj == null ? CursorStyle.Add : CursorStyle.Link);
            if (obj != null)
            {
                SetHover(obj, subObject);

                // Removes the preview so it does not show while a real point is hovered.
                sceneController.TempWidthPoint = null;

                if (obj is ARLaneWidthModel objectModel)
                {
                    draggedObj = (objectModel, objectModel.DetermineHandle(subObject.transform));
                }
            }
            else
            {
                var ray = sceneController.ARCamera.ViewportPointToRay(relativePos);
                // The ray origin is lowered by 0.2 on y before the environment raycast.
                ray.origin += new Vector3(0, -0.2f, 0);

                if (!Physics.Raycast(ray, out var hit, RaycastDistance, RaycastEnvironmentMask))
                {
                    sceneController.TempWidthPoint = null;
                    HoverObject = null;
                    return;
                }

                // curveWidth is the lateral offset of the hit from the route at that frame, and is
                // compared with the lane edges below.
                var (frame, curveWidth, _) = sceneController.GetRoutePosition(hit.point);
                var (left, right) = sceneController.GetLaneWidth(frame);

                // Each edge gets a 0.6 margin and the centre zone is 1 wide. Example: with left
                // 1.5 and right 1.5, the band is (-2.1, 2.1) and the centre is [-0.5, 0.5]. An
                // offset of -1 then picks Left, 0.3 picks Center, and 1.8 picks Right.
                var fullLeft = -left - 0.6f;
                var fullRight = right + 0.6f;
                var mid = (fullLeft + fullRight) / 2;
                var midLeft = mid - 0.5f;
                var midRight = mid + 0.5f;

                var isCloserToLeft = fullLeft < curveWidth && curveWidth < midLeft;
                var isCloserToMiddle = midLeft <= curveWidth && curveWidth <= midRight;
                var isCloserToRight = midRight < curveWidth && curveWidth < fullRight;

                // Outside the band, or more than 50 ahead of TargetDistance, nothing can be added;
                // points behind the target are not limited here.
                if (
                    fullLeft > curveWidth 
                    || fullRight < curveWidth 
                    || sceneController.GetDistance(frame) - sceneController.TargetDistance > 50
                    )
                {
                    sceneController.TempWidthPoint = null;
                    HoverObject = null;
                    return;
                }

                var handle =
                    isCloserToLeft ? ARLaneWidthModel.Handle.Left :
                    isCloserToMiddle ? ARLaneWidthModel.Handle.Center :
                    ARLaneWidthModel.Handle.Right;

                // Nearest existing point by route distance, checked next for snapping.
                var nearestPoint = sceneController.GetLaneWidthPoints()
                    .ToList()
                    .MinBy(x => Mathf.Abs(sceneController.GetDistance(x.Frame) - sceneController.GetDistance(frame)));

                // Within 1 distance unit, the cursor snaps to that point's handle instead of
                // offering a new point, so points are not stacked.
                if (nearestPoint != null && Mathf.Abs(sceneController.GetDistance(nearestPoint.Frame) - sceneController.GetDistance(frame)) < 1)
                {
                    sceneController.TempWidthPoint = null;
                    SetHover(nearestPoint, ARLaneWidthModel.GetHandleObject(nearestPoint, handle));

                    PointerManipulation?.Invoke(CursorStyle.Link);
                    draggedObj = (nearestPoint, handle);
                    return;
                }

                HoverObject = null;

                // The preview copies the current interpolated widths, so committing it adds a key
                // point without changing the lane's shape.
                sceneController.TempWidthPoint = new ARLaneWidthModel {Frame = frame, Left = left, Right = right};
                // The handle is remembered with a null point; OnDown fills in the point when it
                // commits the preview.
                draggedObj = (null!, handle);

                PointerManipulation?.Invoke(CursorStyle.Add);
            }
        }

        public void OnLeave()
        {
            // Drops the preview when the pointer leaves, so OnDown cannot commit a stale one.
            sceneController.TempWidthPoint = null;
        }

        public void OnDrag(Vector2 relativePos, Vector2 relativeDelta, MouseButton button)
        {
            // Both buttons need a dragged point that has a scene Instance, because the geometry
            // below uses its transform.
            if ((button != MouseButton.LeftMouse && button != MouseButton.RightMouse) || draggedObj.widthPoint?.Instance == null)
                return;

            var obj = draggedObj.widthPoint;

            // Moving toward positive lateral offset shrinks Left and grows Right, so the movement
            // is subtracted from Left and added to Right.
            float GetLeft(float movementX) => Mathf.Clamp(obj.Left - movementX, -4f, WidthMaxValue);
            float GetRight(float movementX) => Mathf.Clamp(obj.Right + movementX, -4f, WidthMaxValue);

            if (button == MouseButton.LeftMouse)
            {
                var before = obj.Backup();
                var after = obj.Backup();

                // ReSharper disable once InconsistentNaming
                var relativeOrientation = sceneController.GetTrajectoryOrientation(obj.Frame);
                var rayNow = sceneController.ARCamera.ViewportPointToRay(relativePos);
                var rayBefore = sceneController.ARCamera.ViewportPointToRay(relativePos - relativeDelta);

                // 'right' is arbitrary, it could be anything in 'plane'
                float GetIsolatedMovement(Vector3 axis)
                {
                    // The plane contains the lane's lateral direction at this frame and faces the
                    // camera as directly as it can. The current and previous cursor rays are
                    // intersected with it, and only the part of their movement along that
                    // direction is returned.
                    var tangent = relativeOrientation * axis; // The plane's normal
                    var toCamera = obj.Instance.transform.position - sceneController.ARCamera.transform.position;
                    var towards = Vector3.Cross(tangent, toCamera).normalized; // Orthogonal to camera
                    var right = Vector3.Cross(tangent, towards).normalized; // Ortogonall back to the plane, orthogonal to the camera
                    var plane = new Plane(right, obj.Instance.transform.position);

                    // Both rays must hit the plane within RaycastDistance, otherwise the movement
                    // counts as zero.
                    if (!plane.Raycast(rayNow, out var distanceNow) || !plane.Raycast(rayBefore, out var distanceBefore))
                        return 0;

                    if (distanceNow > RaycastDistance || distanceBefore > RaycastDistance)
                        return 0;

                    var posNow = rayNow.GetPoint(distanceNow);
                    var posBefore = rayBefore.GetPoint(distanceBefore);

                    return Vector3.Dot(posNow - posBefore, tangent);
                }

                var delta = GetIsolatedMovement(Vector3.right);

                float left = obj.Left, right = obj.Right;
                switch (draggedObj.handle)
                {
                    case ARLaneWidthModel.Handle.Left:
                        left = GetLeft(delta);
                        if (left + right < WidthMinRange)
                            right = Mathf.Clamp(right, WidthMinRange - left, WidthMaxValue);
                        break;
                    case ARLaneWidthModel.Handle.Right:
                        right = GetRight(delta);
                        if (left + right < WidthMinRange)
                            left = Mathf.Clamp(left, WidthMinRange - right, WidthMaxValue);
                        break;
                    // The centre handle shifts the whole lane sideways, keeping the sum unless a
                    // clamp cuts in; it has no minimum-sum correction.
                    case ARLaneWidthModel.Handle.Center:
                        left = GetLeft(delta);
                        right = GetRight(delta);
                        break;
                    case ARLaneWidthModel.Handle.None:
                        return;
                }

                after.Left = left;
                after.Right = right;
                // An unchanged result returns early, so no empty modify step is recorded.
                if (after.Left == before.Left && after.Right == before.Right)
                    return;
                
                sceneController.ModifyLaneWidthPoint(after.Id, after);

                // A modify step is recorded for every drag frame that changes the widths;
                // OnDragEnd then calls SealLastStep.
                history.Record(new HistoryModifyWidthStep(before, after));
            }
            else if (button == MouseButton.RightMouse)
            {
                // A right drag needs a selection and changes the dragged point's TemporaryFrame;
                // the preview for the rest goes through AllPoints.
                if (AllPoints.SelectedPoints.Count == 0) return;
                AllPoints.RefreshTempPoints();

                // The factor is symmetric in log scale. Example: y delta 0.1 gives 1 + 0.5 = 1.5,
                // and -0.1 gives 1 / 1.5 ≈ 0.667. A point 20 ahead of the current distance
                // therefore moves to 30 or to about 13.3.
                var movementAmount = relativeDelta.y * 5;
                var factor = movementAmount >= 0
                    ? 1f + movementAmount
                    : 1 / (1f - movementAmount);

                var originDistance = sceneController.CurrentDistance;
                // GetCorrectFrame is used so repeated drag frames keep scaling from the point's
                // current temporary position.
                var distance = sceneController.GetDistance(obj.GetCorrectFrame()) - originDistance;
                obj.TemporaryFrame = sceneController.GetFrame(originDistance + distance * factor);
                obj.NeedsUpdateTransform = true;

                AllPoints.OnPointDragSetPreview(obj.TemporaryFrame);
                sceneController.ModifyLaneWidthGeometry();
            }

            PointsChanged?.Invoke();
        }

        /// <summary>
        /// Collects the confirmation steps of every selected point into one composite step, so a
        /// right drag undoes as one action, then clears the temporary frames and the drag target.
        /// </summary>
        public void OnDragEnd()
        {
            var steps = new List<HistoryStep<ARSceneControllerEditor>>();
            foreach (var point in AllPoints.SelectedPoints.Select(sceneController.GetLaneWidthPoint))
            {
                steps.AddRange(AllPoints.ConfirmTemporaryChange(point));
                analytics.SendLaneDefinitionEditKeyInteractionEventAsync((int) sceneController.Route.GetDistanceForFrame(point.Frame));
                point.TemporaryFrame = null;
            }

            draggedObj = (null!, ARLaneWidthModel.Handle.Right);

            if (steps.Count > 0)
                history.Record(new HistoryCompositeStep(steps));

            // Called even when no step was recorded here.
            history.SealLastStep();
        }

        /// <summary>
        /// Returns the lane-width point whose ARModelScript contains the hit collider, plus the
        /// collider's object for handle detection. The point is null when the hit object's id does
        /// not match any lane-width point.
        /// </summary>
        private (ARPositionedObject? obj, GameObject? subObject) ObjectAtPosition(Vector2 relativePos)
        {
            var ray = sceneController.ARCamera.ViewportPointToRay(relativePos);

            if (!Physics.Raycast(ray, out var hit, RaycastDistance, RaycastMask)) return (null, null);

            var instance = hit.collider.gameObject.GetComponentInParent<ARModelScript>();
            if (instance == null) return (null, null);

            return (sceneController.GetLaneWidthPoints()
                .FirstOrDefault(x => x.Id == instance.ObjectId), hit.collider.gameObject);
        }

        public bool CanUndo() => history.CanUndo;
        public bool CanRedo() => history.CanRedo;

        public void Undo()
        {
            history.Undo();
        }

        public void Redo()
        {
            history.Redo();
        }

        public void OnClick(Vector2 relativePos, MouseButton button)
        {
        }

        public void SwitchTrajectoryMode()
        {
            sceneController.SwitchTrajectoryMode();

            // Listeners are told because the mode switch can change the displayed points.
            PointsChanged?.Invoke();
        }
        public void SwitchTrajectorySmoothingEnabled()
        {
            sceneController.SwitchTrajectorySmoothingEnabled();

            PointsChanged?.Invoke();
        }

        public void SwitchDebugLinesEnabled()
        {
            // Unlike the other switches, this one raises no PointsChanged.
            sceneController.SwitchDebugLinesEnabled();
        }

        public void SwitchChunkMeshesEnabled()
        {
            sceneController.SwitchChunkMeshesEnabled();

            PointsChanged?.Invoke();
        }

        public void BuildRoute()
        {
            sceneController.BuildRoute();

            PointsChanged?.Invoke();
        }

        private void AddPointInternal(ARLaneWidthModel point)
        {
            // The analytics call is started and left to run without awaiting; the route distance
            // is cast to int, which drops the fraction, before the scene is changed.
            analytics.SendLaneDefinitionAddKeyInteractionEventAsync((int) sceneController.Route.GetDistanceForFrame(point.Frame))
                .AsyncCall();
            sceneController.AddLaneWidthPoint(point);
        }

        private void RemovePointInternal(ARLaneWidthModel point)
        {
            analytics.SendLaneDefinitionDeleteKeyInteractionEventAsync((int) sceneController.Route.GetDistanceForFrame(point.Frame))
                .AsyncCall();
            sceneController.RemoveObject(point.Id);
        }

        private void ModifyPointInternal(Guid guid, ARLaneWidthModel pointNow, ARLaneWidthModel pointBefore)
        {
            analytics.SendLaneDefinitionEditKeyInteractionEventAsync((int) sceneController.Route.GetDistanceForFrame(pointNow.Frame))
                .AsyncCall();
            sceneController.ModifyLaneWidthPoint(guid, pointNow);
        }

        private void RegisterCallbacks()
        {
            // Unsubscribing first keeps exactly one subscription whenever Init runs again.
            UnregisterCallbacks();

            positioningController.TargetDistanceChanged += OnTargetDistanceChanged;
        }

        private void UnregisterCallbacks()
        {
            positioningController.TargetDistanceChanged -= OnTargetDistanceChanged;
        }

        /// <summary>
        /// A seek changes what lies under a still cursor, so the next Update recomputes hover even
        /// without mouse movement.
        /// </summary>
        private void OnTargetDistanceChanged(float f, bool b)
        {
            ARInputHandler.NeedsManipulationUpdate = true;
        }


        public void OnDisable()
        {
            // Detaches from positioningController so a disabled controller is not flagged by later
            // seeks.
            UnregisterCallbacks();
        }
    }
}
