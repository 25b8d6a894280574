/*
 * Edits the keyframe animation of one active AR model and records each edit for undo and redo.
 * Keys live in ActiveModel.Animation, and additions keep that list in frame order. Edits from the
 * 3D handles or the transform controls either rewrite the key at the current frame from the
 * model's pose or add a new key. Public methods add, remove, reset, interpolate and drag keys, and
 * each recorded change is a history step whose Undo and Redo call back into the non-recording add,
 * remove and update methods, so replaying adds no new entries. StateChanged fires when a model's
 * animation appears or empties and also refreshes whether the transform tool is usable;
 * KeyframesChanged fires after key edits and SelectionChanged after the selected key set changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Object;
using Sydenor.UI.Shortcuts;
using SydenorLib.Utils;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

namespace Sydenor.UI.Screens.Common.ContentMenu
{
    public class ARAnimationController : MonoBehaviour
    {
        /// <summary>
        /// Distance that ResetTransform writes into a key through SetDistance, which also seeks the
        /// timeline to that key.
        /// </summary>
        private const float DefaultDistance = 8f;
        /// <summary>
        /// Snapshots of keys as they were when selected. Members are matched to live keys by Guid,
        /// so their Frame and other values may lag behind the model's list after a drag or update.
        /// </summary>
        private readonly HashSet<ARAnimationKey> selectedKeyframes = new();
        private ARSceneControllerEditor sceneController;
        public ARScenePositionController PositionController { get; private set; }

        private Vector3 lastPositionOffset;
        private Quaternion lastRotationOffset;
        private Vector3 lastScale;
        private float lastTargetFrame;

        private ARModelEditor activeModel;
        private float lastFrame;
        private History<ARAnimationController> history;

        public bool HideOutside => ActiveModel?.IsHiddenOutsideAnimationRange ?? false;

        /// <summary>
        /// Guid of the key grabbed at the start of a timeline drag. Each drag event measures its
        /// shift from this key's live frame, and the field is cleared when the drag ends.
        /// </summary>
        private Guid? dragAnchorKey;
        /// <summary>
        /// Values of the selected keys at drag start, paired with their values at drag end to form
        /// one undoable update step.
        /// </summary>
        private ARAnimationKey[] timelineDragBefore;
        /// <summary>
        /// Guid of the key lying within 0.01 frames of the position controller's target frame, or
        /// null when there is none.
        /// </summary>
        public Guid? CurrentFrameKey => GetKey(PositionController.TargetFrame)?.Guid;

        public ARModelEditor ActiveModel
        {
            get => activeModel;
            set
            {
                // Assigning the model that is already active does nothing, so no events fire.
                if (activeModel == value)
                {
                    return;
                }

                // Only one model is forced to re-evaluate: the outgoing one when there is one,
                // otherwise the incoming one.
                if (activeModel != null)
                {
                    ActiveModel.ForceUpdateAnimation = true;
                }
                else if (value != null)
                {
                    value.ForceUpdateAnimation = true;
                }

                activeModel = value;

                // Holding camera distance is allowed only while some model is active. StateChanged
                // then lets listeners, including OnStateChanged here, refresh the keyframes and
                // the tool.
                ARSceneModelsControllerEditor.AllowHoldCameraDistance = activeModel != null;
                StateChanged?.Invoke(HasAnimation);
            }
        }

        public bool HoldCameraDistance
        {
            get => ActiveModel?.HoldCameraDistance ?? false;
            set
            {
                // With no model, or no change in the value, nothing happens; otherwise the model
                // is forced to re-evaluate its animation before the flag is switched.
                if (ActiveModel == null || ActiveModel.HoldCameraDistance == value)
                {
                    return;
                }

                ActiveModel.ForceUpdateAnimation = true;
                ActiveModel.HoldCameraDistance = value;
            }
        }

        public ARModelsController ModelsController { get; private set; }
        private ARModelsControls modelsControl;

        /// <summary>
        /// Looks up the shared controllers in the scene and on this object, and creates the undo
        /// history bound to this instance. Every callback uses these fields, and Unity runs Awake
        /// before OnEnable registers them.
        /// </summary>
        private void Awake()
        {
            ModelsController = FindFirstObjectByType<ARModelsController>();
            PositionController = FindFirstObjectByType<ARScenePositionController>();
            modelsControl = gameObject.GetComponent<ARModelsControls>();
            sceneController = ModelsController.SceneController;
            history = new History<ARAnimationController>(this, null);
            history.HistoryChanged += OnHistoryChanged;
        }

        private void RegisterCallbacks()
        {
            PositionController.PlayStateChanged += OnPlayStateChanged;
            ModelsController.ARInputHandler.OnDragEndAction += On3dHandlesDragEnded;
            StateChanged += OnStateChanged;
            modelsControl.Change += OnChangeByControls;
        }

        /// <summary>
        /// Both OnDisable and OnDestroy unsubscribe; removing a handler that is not subscribed
        /// leaves a C# event unchanged.
        /// </summary>
        private void UnregisterCallbacks()
        {
            PositionController.PlayStateChanged -= OnPlayStateChanged;
            ModelsController.ARInputHandler.OnDragEndAction -= On3dHandlesDragEnded;
            StateChanged -= OnStateChanged;
            modelsControl.Change -= OnChangeByControls;
        }

        private void OnEnable()
        {
            RegisterCallbacks();
        }

        private void OnDisable()
        {
            UnregisterCallbacks();
        }

        private void OnDestroy()
        {
            UnregisterCallbacks();
        }

        private void OnChangeByControls(Tool tool)
        {
            // Only changes made with no tool or with the rotate, scale or distance tool become
            // keyframe edits; a change from any other tool is ignored here.
            if (tool is not Tool.None and not Tool.Rotate and not Tool.Scale and not Tool.Distance)
            {
                return;
            }


            // A model without keys yields no step, so such a change is not recorded. Otherwise the
            // key at the current frame is rewritten, or a key is added.
            if (UpdateOffsetsOrAdd(out var step))
            {
                history.Record(step);
            }
        }

        private void OnStateChanged(bool state)
        {
            KeyframesChanged?.Invoke();
            UpdateTransformTool();
        }

        private void OnPlayStateChanged(bool state)
        {
            UpdateTransformTool();
        }

        private void OnHistoryChanged()
        {
            HistoryChanged?.Invoke();
        }

        public event Action<bool> StateChanged;
        public event Action KeyframesChanged;
        public event Action HistoryChanged;

        private void UpdateTransformTool()
        {
            if (ActiveModel == null)
            {
                return;
            }

            // The tool is disabled only for animated models, and only while playback runs or while
            // the model is not visible at the target frame. Unanimated models keep the tool
            // enabled.
            var disableTool = HasAnimation &&
                              (PositionController.IsPlaying || !ActiveModel.IsVisible(sceneController.TargetFrame));
            ModelsController.ToggleTool(!disableTool);
        }

        /// <summary>
        /// After a drag on the 3D handles, the model's new pose is stored into the current key, or
        /// added as a new key, and recorded as one undo step.
        /// </summary>
        private void On3dHandlesDragEnded(Vector2 vector2, MouseButton mouseButton)
        {
            if (UpdateOffsetsOrAdd(out var step))
            {
                history.Record(step);
            }
        }

        /// <summary>
        /// False when no model is active or when its animation list is null or empty.
        /// </summary>
        public bool HasAnimation => ActiveModel?.Animation?.Count > 0;

        /// <summary>
        /// Returns a new list on each call, so callers can change it without touching the
        /// selection.
        /// </summary>
        public List<ARAnimationKey> SelectedKeyframes => new(selectedKeyframes);

        public float CurrentObjectDistance
        {
            get
            {
                // Returns -1 when there is no model, no keys, or no key can be resolved at the
                // target frame. Otherwise it returns the distance stored in the resolved key.
                if (ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty())
                {
                    return -1f;
                }

                return sceneController.ModelsController.TryGetAnimationKey(ActiveModel.Animation,
                    sceneController.TargetFrame, out var animationKey, false)
                    ? animationKey.Distance
                    : -1f;
            }
        }

        /// <summary>
        /// useful when user clicks on other model object for the second case 
        /// </summary>
        public void SelectedModelToActive()
        {
            // Takes the first selected model. When that model is already active, nothing changes
            // and the timeline is not moved.
            var selected = ModelsController.SelectedModels.FirstOrDefault();

            if (ActiveModel == selected)
            {
                return;
            }

            ActiveModel = ModelsController.SelectedModels.FirstOrDefault();
            // For a model with IsHiddenOutsideAnimationRange set, the timeline seeks to its first
            // key in list order. That key has the lowest frame as long as the list is in frame
            // order.
            if (ActiveModel is
                {
                    IsHiddenOutsideAnimationRange: true
                } && HasAnimation)
            {
                JumpToKey(ActiveModel.Animation.First());
            }
        }

        public void ToggleAnimation()
        {
            // Works as an on/off switch. An animated model loses all its keys in one undo step; an
            // unanimated model gets its first key from its current pose.
            if (HasAnimation)
            {
                RemoveAllKeys();
            }
            else
            {
                AddKeyFromModelOnCurrentFrame();
            }
        }

        public bool AddKeyFromModelOnCurrentFrame()
        {
            var stepAdded = AddKeyFromModelOnCurrentFrame(out var step);
            if (stepAdded)
            {
                history.Record(step);
            }

            return stepAdded;
        }

        /// <summary>
        /// Builds a key from the model's present distance, offsets, rotation and scale at the scene
        /// controller's current frame. It adds the key without recording and returns the step for
        /// the caller to record.
        /// </summary>
        public bool AddKeyFromModelOnCurrentFrame(out HistoryStep<ARAnimationController> historyStep)
        {
            var key = CreateKey(sceneController.CurrentFrame);
            return AddKey(new[] {key}, out historyStep);
        }

        public bool AddKey(ARAnimationKey[] newKey)
        {
            if (!AddKey(newKey, out var step))
            {
                return false;
            }

            history.Record(step);
            return true;
        }

        /// <summary>
        /// Adds each key and collects one add sub-step per key into a composite step, so undo
        /// removes them as a group in reverse order. Returns false when nothing was added. An
        /// active model is required.
        /// </summary>
        private bool AddKey(ARAnimationKey[] newKey, out HistoryStep<ARAnimationController> step)
        {
            var compositeStep = new HistoryAnimationCompositeStep();
            step = compositeStep;
            var addedKeyPoints = new List<ARAnimationKey>();
            foreach (var animationKey in newKey)
            {
                var frame = AddKeyInternal(animationKey);
                if (frame == -1)
                {
                    continue;
                }

                addedKeyPoints.Add(animationKey);
                compositeStep.Add(new HistoryAddAnimationKeyStep(new[] {animationKey}));
            }

            if (addedKeyPoints.Count == 0)
            {
                return false;
            }

            KeyframesChanged?.Invoke();
            // A count of one after adding means the model has just become animated, so
            // StateChanged reports it; later additions raise only KeyframesChanged.
            if (activeModel.Animation.Count == 1)
            {
                StateChanged?.Invoke(HasAnimation);
            }


            return true;
        }

        /// <summary>
        /// Returns the index where the key was inserted. The list is re-sorted by frame first, then
        /// the key goes after the last key whose frame is not greater. Example: with frames 0, 10,
        /// 20 and a new key at 10, FindLastIndex gives 1 and the index is 2, so the list becomes 0,
        /// 10, 10, 20 with the new key after the old one. No check rejects a second key at the same
        /// frame or Guid.
        /// </summary>
        private int AddKeyInternal(ARAnimationKey newKey)
        {
            var frame = newKey.Frame;
            int index;
            if (ActiveModel.Animation.IsNullOrEmpty())
            {
                // A null list is created; an empty list is reused.
                ActiveModel.Animation ??= new List<ARAnimationKey>();
                ActiveModel.Animation.Add(newKey);
                index = 0;
            }
            else
            {
                // OrderBy with ToList builds a new sorted list that replaces the model's list, so
                // the insertion point below is computed in frame order.
                ActiveModel.Animation = ActiveModel.Animation.OrderBy(k => k.Frame).ToList();
                index =
                    ActiveModel.Animation.FindLastIndex(
                        k => k.Frame <= frame) + 1;
                ActiveModel.Animation.Insert(index, newKey);
            }

            ActiveModel.ForceUpdateAnimation = true;
            return index;
        }

        /// <summary>
        /// An existing key at the current frame takes precedence and is rewritten; a new key is
        /// added only when there is none. Returns false, with a null step, when the model has no
        /// keys at all.
        /// </summary>
        private bool UpdateOffsetsOrAdd(out HistoryStep<ARAnimationController> historyStep)
        {
            historyStep = null;
            if (ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty())
            {
                return false;
            }

            var index = UpdateOffsetsCurrentKeyframe(out historyStep);
            if (index > -1)
            {
                return true;
            }

            var stepAdded = AddKeyFromModelOnCurrentFrame(out historyStep);
            return stepAdded;
        }

        /// <summary>
        /// Returns the rewritten key's index, or -1. The model's offsets are refreshed first so
        /// that the new key, which keeps the old frame and Guid, captures the present pose. The old
        /// and new values together form the undo step.
        /// </summary>
        private int UpdateOffsetsCurrentKeyframe(out HistoryStep<ARAnimationController> historyStep)
        {
            historyStep = null;

            if (!CurrentFrameKey.HasValue || activeModel == null || activeModel.Animation.IsNullOrEmpty())
            {
                return -1;
            }

            var index = activeModel.Animation.FindIndex(k => k.Guid == CurrentFrameKey.Value);
            if (index < 0)
            {
                return -1;
            }

            sceneController.ModelsController.UpdateOffsets(ActiveModel);
            var updateKeyframe = CreateKeySyncedWithModel(activeModel.Animation[index]);
            historyStep = new HistoryUpdateAnimationKeyStep(new[]
            {
                (activeModel.Animation[index], updateKeyframe)
            });
            activeModel.Animation[index] = updateKeyframe;

            KeyframesChanged?.Invoke();
            return index;
        }

        /// <summary>
        /// Replaces list entries, matched by Guid, with the given values. Undo and redo of update
        /// steps use this and expect each key to still be in the list.
        /// </summary>
        private void UpdateKeyframesForHistory(ARAnimationKey[] keys)
        {
            if (activeModel == null || activeModel.Animation.IsNullOrEmpty())
            {
                return;
            }

            foreach (var key in keys)
            {
                var index = activeModel.Animation.FindIndex(k => k.Guid == key.Guid);
                activeModel.Animation[index] = key;
            }
        }

        private ARAnimationKey CreateKeySyncedWithModel(ARAnimationKey key)
        {
            return CreateKey(key.Frame, key.Guid);
        }

        /// <summary>
        /// The stored distance is relative to the camera: the model's absolute distance at its
        /// frame minus the camera's target distance. A model at 12 with the camera at 4 gives 8.
        /// Position offset, rotation offset and scale are copied from the model, and guid is passed
        /// on for rewrites that keep a key's identity.
        /// </summary>
        private ARAnimationKey CreateKey(float frame, Guid? guid = null)
        {
            var absoluteModelDistance = sceneController.GetDistance(ActiveModel.Frame);
            var cameraDistance = sceneController.TargetDistance;
            var distance = absoluteModelDistance - cameraDistance;
            var key = new ARAnimationKey(frame, distance, guid)
            {
                PositionOffset = ActiveModel.PositionOffset,
                RotationOffset = ActiveModel.RotationOffset,
                Scale = ActiveModel.Scale
            };
            return key;
        }

        /// <summary>
        /// Removes the key at the current target frame, if there is one, as one recorded step.
        /// </summary>
        public void RemoveCurrentKey()
        {
            if (!CurrentFrameKey.HasValue || activeModel == null || activeModel.Animation.IsNullOrEmpty())
            {
                return;
            }

            var keyframe = GetKey(CurrentFrameKey.Value);
            if (keyframe != null)
            {
                RemoveKeys(new[] {keyframe.Value});
            }
        }

        /// <summary>
        /// Removes the given keys and records the resulting composite step.
        /// </summary>
        public void RemoveKeys(ARAnimationKey[] keysToRemove)
        {
            RemoveKeys(keysToRemove, out var step);
            history.Record(step);
        }

        /// <summary>
        /// Mirrors AddKey. It adds one remove sub-step per key actually found, raises
        /// KeyframesChanged when anything was removed, and raises StateChanged once the list is
        /// empty.
        /// </summary>
        private void RemoveKeys(ARAnimationKey[] keysToRemove, out HistoryStep<ARAnimationController> historyStep)
        {
            var compositeStep = new HistoryAnimationCompositeStep();
            historyStep = compositeStep;
            var removedKeys = new List<ARAnimationKey>();
            foreach (var animationKey in keysToRemove)
            {
                var stepRemoved = RemoveKeyInternal(animationKey);
                if (!stepRemoved)
                {
                    continue;
                }

                removedKeys.Add(animationKey);
                compositeStep.Add(new HistoryRemoveAnimationKeyStep(new[] {animationKey}));
            }

            if (removedKeys.Count == 0)
            {
                return;
            }

            KeyframesChanged?.Invoke();

            if (activeModel.Animation.Count == 0)
            {
                StateChanged?.Invoke(HasAnimation);
            }
        }

        public void RemoveAllKeys(bool recordHistory = true)
        {
            // ToArray passes a copy, so the removal does not alter the collection being iterated.
            RemoveKeys(ActiveModel?.Animation?.ToArray());
        }

        private bool RemoveKeyInternal(ARAnimationKey keysToRemove)
        {
            // Keys match by Guid, so a snapshot with an outdated frame or outdated offsets still
            // removes the live key.
            var index = activeModel.Animation.FindIndex(k => k.Guid == keysToRemove.Guid);
            if (index < 0)
            {
                return false;
            }

            activeModel.Animation.RemoveAt(index);
            ActiveModel.ForceUpdateAnimation = true;
            return true;
        }

        /// <summary>
        /// The change is recorded unless record is false. The history step passes false so that
        /// undo and redo add no new entries. Only unhiding forces the animation to re-evaluate.
        /// </summary>
        public void ToggleHideOutside(bool hide, bool record = true)
        {
            if (ActiveModel == null)
            {
                return;
            }

            ActiveModel.IsHiddenOutsideAnimationRange = hide;

            if (!hide)
            {
                ActiveModel.ForceUpdateAnimation = true;
            }

            if (record)
            {
                history.Record(new HistoryUpdateAnimationHideOutsideStep(hide));
            }

            UpdateTransformTool();
        }

        #region History

        /// <summary>
        /// Undo removes the stored keys and Redo adds them again. Both go through the non-recording
        /// overloads, so replay adds no history entries. The stored values are those from the time
        /// of the step.
        /// </summary>
        public class HistoryAddAnimationKeyStep : HistoryStep<ARAnimationController>
        {
            private readonly ARAnimationKey[] points;

            public HistoryAddAnimationKeyStep(ARAnimationKey[] points)
            {
                this.points = points;
            }

            public override void Undo(ARAnimationController ctrl)
            {
                ctrl.RemoveKeys(points, out _);
            }

            public override void Redo(ARAnimationController ctrl)
            {
                ctrl.AddKey(points, out _);
            }
        }

        /// <summary>
        /// Holds the same data as an add step with Undo and Redo swapped, so undoing a removal adds
        /// the keys back.
        /// </summary>
        public class HistoryRemoveAnimationKeyStep : HistoryAddAnimationKeyStep
        {
            public HistoryRemoveAnimationKeyStep(ARAnimationKey[] points) : base(points)
            {
            }

            public override void Undo(ARAnimationController ctrl)
            {
                base.Redo(ctrl);
            }

            public override void Redo(ARAnimationController ctrl)
            {
                base.Undo(ctrl);
            }
        }

        /// <summary>
        /// Stores before and after values for each key; undo and redo write one side back by Guid.
        /// </summary>
        public class HistoryUpdateAnimationKeyStep : HistoryStep<ARAnimationController>
        {
            private readonly (ARAnimationKey before, ARAnimationKey after)[] points;

            public HistoryUpdateAnimationKeyStep((ARAnimationKey before, ARAnimationKey after)[] points)
            {
                this.points = points;
            }

            public override void Undo(ARAnimationController ctrl)
            {
                ctrl.UpdateKeyframesForHistory(points.Select(k => k.before).ToArray());
            }

            public override void Redo(ARAnimationController ctrl)
            {
                ctrl.UpdateKeyframesForHistory(points.Select(k => k.after).ToArray());
            }
        }

        public class HistoryUpdateAnimationHideOutsideStep : HistoryStep<ARAnimationController>
        {
            /// <summary>
            /// now is the value set by the recorded change, and Undo applies its opposite.
            /// </summary>
            private readonly bool now;
            private readonly ARAnimationKey after;

            public HistoryUpdateAnimationHideOutsideStep(bool now)
            {
                this.now = now;
            }

            public override void Undo(ARAnimationController ctrl)
            {
                ctrl.ToggleHideOutside(!now, false);
            }

            public override void Redo(ARAnimationController ctrl)
            {
                ctrl.ToggleHideOutside(now, false);
            }
        }

        public class HistoryAnimationCompositeStep : HistoryStep<ARAnimationController>
        {
            private readonly List<HistoryStep<ARAnimationController>> steps = new();

            public void Add(HistoryStep<ARAnimationController> step)
            {
                steps.Add(step);
            }

            /// <summary>
            /// Sub-steps are undone last to first and redone first to last, so a group behaves like
            /// its individual steps replayed in order.
            /// </summary>
            public override void Undo(ARAnimationController ctrl)
            {
                steps.ToArray().Reverse().ForEach(x => x.Undo(ctrl));
            }

            public override void Redo(ARAnimationController ctrl)
            {
                steps.ForEach(x => x.Redo(ctrl));
            }
        }

        public void Undo()
        {
            history.Undo();
        }

        public void Redo()
        {
            history.Redo();
        }

        public bool CanUndo() => history.CanUndo;
        public bool CanRedo() => history.CanRedo;

        #endregion

        #region Navigation

        /// <summary>
        /// Searches in list order for the last key strictly before the target frame, which relies
        /// on the list being in frame order. It wraps to the last key when none is earlier. With
        /// frames 0, 10, 20, a target of 10 gives the key at 0, and a target of 0 gives the key at
        /// 20.
        /// </summary>
        public ARAnimationKey? GetPreviousKey()
        {
            if (ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty())
            {
                return null;
            }

            var index = ActiveModel.Animation.FindLastIndex(k => k.Frame < sceneController.TargetFrame);
            return index < 0 ? ActiveModel.Animation.Last() : activeModel.Animation[index];
        }

        /// <summary>
        /// Mirrors GetPreviousKey: it finds the first key strictly after the target frame and wraps
        /// to the first key. With frames 0, 10, 20, a target of 20 gives the key at 0.
        /// </summary>
        public ARAnimationKey? GetNextKey()
        {
            if (ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty())
            {
                return null;
            }

            var index = ActiveModel.Animation.FindIndex(k => k.Frame > sceneController.TargetFrame);
            return index < 0 ? ActiveModel.Animation.First() : activeModel.Animation[index];
        }

        #endregion

        /// <summary>
        /// Returns the index of the key at the target frame and creates one when needed. In that
        /// case a key sampled from the animation at that frame is added and recorded in history,
        /// then looked up by its Guid. Returns -1 when the model has no keys or sampling fails.
        /// </summary>
        private int GetOrAddIndex()
        {
            if (ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty())
            {
                return -1;
            }

            if (CurrentFrameKey.HasValue)
            {
                return GetIndex(CurrentFrameKey.Value);
            }

            if (!sceneController.ModelsController.TryGetAnimationKey(ActiveModel.Animation,
                    sceneController.TargetFrame, out var animationKey, false))
            {
                return -1;
            }

            AddKey(new[] {animationKey});
            return GetIndex(animationKey.Guid);
        }

        public void SetDistance(float distance)
        {
            var index = GetOrAddIndex();
            SetDistance(distance, index);
        }

        /// <summary>
        /// A negative index is ignored. Otherwise the changed key is written back to the list and
        /// the timeline seeks to its frame.
        /// </summary>
        public void SetDistance(float distance, int index)
        {
            if (index < 0)
            {
                return;
            }

            var key = ActiveModel.Animation[index];
            key.Distance = distance;
            ActiveModel.Animation[index] = key;
            JumpToKey(key);

            ActiveModel.ForceUpdateAnimation = true;
        }

        public void JumpToSelected()
        {
            if (ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty() || !CurrentFrameKey.HasValue)
            {
                return;
            }

            // CurrentFrameKey was found in this list, so the index is valid here. Seeking aligns
            // the target frame exactly with a key that matched within the 0.01 tolerance.
            var index = GetIndex(CurrentFrameKey.Value);
            var key = ActiveModel.Animation[index];
            JumpToKey(key);
        }

        public void JumpToKey(ARAnimationKey key)
        {
            KeyframesChanged?.Invoke();
            PositionController.SeekFrame(key.Frame);
        }


        private int GetIndex(Guid guid)
        {
            return activeModel?.Animation?.FindIndex(k => k.Guid == guid) ?? -1;
        }

        /// <summary>
        /// Frames match within 0.01, so a key at 10.005 is found for frame 10. Returns the first
        /// match in list order, or -1.
        /// </summary>
        private int GetIndex(float frame)
        {
            return activeModel?.Animation?.FindIndex(k => Math.Abs(k.Frame - frame) < 0.01f) ?? -1;
        }

        /// <summary>
        /// Null only when there is no model or no list.
        /// </summary>
        private ARAnimationKey? GetKey(Guid guid)
        {
            return activeModel?.Animation?.FirstOrDefault(k => k.Guid == guid);
        }

        private ARAnimationKey? GetKey(float frame)
        {
            var index = GetIndex(frame);
            return index > -1 ? activeModel.Animation[index] : null;
        }

        /// <summary>
        /// Restores the key at the target frame, adding one if needed, to the default distance, a
        /// zero position offset and the model data's rotation and scale, then drops its height onto
        /// the ground. SetDistance runs first and writes its own copy, so the key is read again
        /// afterwards before the rest is applied.
        /// </summary>
        public void ResetTransform()
        {
            var index = GetOrAddIndex();
            if (index < 0)
            {
                return;
            }

            SetDistance(DefaultDistance, index);
            var key = ActiveModel.Animation[index];
            key.PositionOffset = Vector3.zero;
            key.RotationOffset = Quaternion.Euler(ActiveModel.Data.Rotation.ToUnityVector());
            key.Scale = ActiveModel.Data.Scale.ToUnityVector();
            SnapToGround(ref key);
            ActiveModel.Animation[index] = key;
        }

        /// <summary>
        /// Casts a ray down from 10 units above the key's world position at zero height and sets
        /// the key's vertical offset to the first hit's height relative to that position. With the
        /// position at y 2 and a hit at y 0.5, the offset becomes -1.5. With no hit, the key is
        /// left as it is.
        /// </summary>
        private void SnapToGround(ref ARAnimationKey key)
        {
            var worldPosition = sceneController.GetWorldPosition(key.Frame, key.PositionOffset.x, 0);
            var ray = new Ray(worldPosition + Vector3.up * 10f, Vector3.down);
            var hits = PhysicsUtils.RaycastAllHitsWithinCollider(ray, ARModelsController.RaycastDistance, ARModelsController.RaycastEnvironmentMask, QueryTriggerInteraction.Ignore);
            if (hits.Length == 0)
            {
                return;
            }

            var hit = hits[0].Item1;
            var distance = hit.point.y - worldPosition.y;
            key.PositionOffset = new Vector3(key.PositionOffset.x, distance, key.PositionOffset.z);
        }

        /// <summary>
        /// Acts only when no key exists at the target frame. The key sampled at that frame is then
        /// added as a recorded step.
        /// </summary>
        public void InsertInterpolatedKeyframe()
        {
            if (ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty() || CurrentFrameKey != null)
            {
                return;
            }

            if (!sceneController.ModelsController.TryGetAnimationKey(ActiveModel.Animation,
                    sceneController.TargetFrame,
                    out var key, false))
            {
                return;
            }

            if (!AddKey(new[] {key}))
            {
                return;
            }

            KeyframesChanged?.Invoke();
            ActiveModel.ForceUpdateAnimation = true;
        }

        /// <summary>
        /// A key that is not yet selected replaces the selection, so dragging an unselected key
        /// moves only that key. The before snapshot takes live values by Guid and falls back to the
        /// stored selection value.
        /// </summary>
        public void OnKeyframeTimelineDragStart(Guid guid)
        {
            if (!IsSelected(guid))
            {
                AddToSelection(new List<Guid> {guid}, SelectionMode.Replace);
            }

            dragAnchorKey = guid;
            timelineDragBefore = selectedKeyframes.Select(k => GetKey(k.Guid) ?? k).ToArray();
        }

        /// <summary>
        /// Each call shifts every selected key by the gap between the requested frame and the
        /// anchor's present frame, so repeated calls move the keys in increments. Example: with the
        /// anchor at 10 and another selected key at 20, dragging to 14 gives a delta of 4 and keys
        /// at 14 and 24. The list is re-sorted afterwards, so indexes change between calls and keys
        /// are found by Guid.
        /// </summary>
        public void OnKeyframesTimelineDrag(float getFrame)
        {
            if (!dragAnchorKey.HasValue || ActiveModel == null || ActiveModel.Animation.IsNullOrEmpty())
                return;

            var anchorIndex = GetIndex(dragAnchorKey.Value);
            if (anchorIndex < 0) return;

            var anchorOldFrame = ActiveModel.Animation[anchorIndex].Frame;
            var deltaFrames = getFrame - anchorOldFrame;

            foreach (var key in selectedKeyframes)
            {
                var i = GetIndex(key.Guid);
                if (i < 0) continue;

                var ak = ActiveModel.Animation[i];
                ak.Frame += deltaFrames;
                ActiveModel.Animation[i] = ak;
            }

            ActiveModel.Animation.Sort((a, bk) => a.Frame.CompareTo(bk.Frame));
            ActiveModel.ForceUpdateAnimation = true;
            KeyframesChanged?.Invoke();
        }

        /// <summary>
        /// Pairs each snapshot with its key's live value so the whole drag is recorded as one
        /// update step. Keys no longer present are left out.
        /// </summary>
        public void OnKeyframesTimelineDragEnd()
        {
            var steps = new List<(ARAnimationKey before, ARAnimationKey after)>();
            foreach (var before in timelineDragBefore)
            {
                var after = GetKey(before.Guid);
                if (after != null)
                {
                    steps.Add((before, after.Value));
                }
            }

            history.Record(new HistoryUpdateAnimationKeyStep(steps.ToArray()));
            dragAnchorKey = null;
        }

        public event Action SelectionChanged;

        /// <summary>
        /// Add merges the current selection into the passed list, which changes the caller's list,
        /// and Subtract keeps the current keys that are not in it. Both read the current Guids
        /// before falling into Replace, which clears the set and rebuilds it from live key values
        /// found by Guid, dropping Guids that have no key. With no model or no keys nothing changes
        /// and no event fires, and the same holds for ClearSelection.
        /// </summary>
        public void AddToSelection(List<Guid> selection, SelectionMode mode)
        {
            if (activeModel == null || activeModel.Animation.IsNullOrEmpty())
            {
                return;
            }

            var currentSelectionGuid = SelectedKeyframes.Select(k => k.Guid);
            switch (mode)
            {
                case SelectionMode.Add:
                    selection.AddRange(currentSelectionGuid);
                    goto case SelectionMode.Replace;
                case SelectionMode.Subtract:
                    selection = currentSelectionGuid.Except(selection).ToList();
                    goto case SelectionMode.Replace;
                case SelectionMode.Replace:
                    selectedKeyframes.Clear();
                    foreach (var key in selection.Select(GetKey).Where(x => x is not null).Select(x => x.Value))
                    {
                        selectedKeyframes.Add(key);
                    }

                    SelectionChanged?.Invoke();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        public void AddToSelection(List<ARAnimationKey> keys, SelectionMode mode)
        {
            AddToSelection(keys.Select(k => k.Guid).ToList(), mode);
        }


        /// <summary>
        /// Compared by Guid, so a snapshot with outdated values still counts as selected.
        /// </summary>
        public bool IsSelected(Guid guid) => selectedKeyframes.ToList().FindIndex(k => k.Guid == guid) > -1;
        public bool IsSelected(ARAnimationKey key) => selectedKeyframes.ToList().FindIndex(k => k.Guid == key.Guid) > -1;

        /// <summary>
        /// Removes only the entry equal to the given key value; the event fires either way.
        /// </summary>
        public void RemoveFromSelection(ARAnimationKey key)
        {
            selectedKeyframes.Remove(key);
            SelectionChanged?.Invoke();
        }

        public void ClearSelection() => AddToSelection(new List<Guid>(), SelectionMode.Replace);


        /// <summary>
        /// With keys selected, removes them as one recorded step and clears the selection. With no
        /// model, or with no keys selected on an animated model, removes the selected models
        /// instead. A model with no keys does neither.
        /// </summary>
        public void RemoveSelectedKeyframes()
        {
            if (activeModel != null && activeModel.Animation.IsNullOrEmpty())
            {
                return;
            }

            if (activeModel != null && !selectedKeyframes.IsNullOrEmpty())
            {
                RemoveKeys(selectedKeyframes.ToArray());
                selectedKeyframes.Clear();
                SelectionChanged?.Invoke();
            }
            else
            {
                ModelsController.RemoveSelectedModels();
            }
        }
    }
}
