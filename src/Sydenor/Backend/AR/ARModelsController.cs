/*
 * Drives editing of AR models placed along a route, turning pointer input from
 * ARControllerInputHandler into selection, placement previews, gizmo and free-drag manipulation,
 * and bulk actions such as delete, clone, flip, ground snap, row align, copy and paste. Edits to
 * placed models go through SceneController and are recorded as nested HistoryStep types, so
 * History can undo and redo them and merge runs of drag steps into one entry. Init must run first,
 * because it wires History, the input handler and the positioning callback, and creates the shared
 * gizmos. Each frame, Update dispatches hover or drag and LateUpdate moves the active gizmo onto
 * the selection. The selection is a set of ids that SanitizeSelection keeps in step with the
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.TransformationTools;
using Sydenor.UI;
using Sydenor.UI.Analytics;
using SydenorLib.AR;
using SydenorLib.Logging;
using SydenorLib.Maths;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using SydenorLib.Video;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;
using Input = UnityEngine.Input;

namespace Sydenor.Backend.AR
{
    public class ARModelsController : MonoBehaviour
    {
        /// <summary>
        /// Snapshot-based undo step for one model. It keeps the model's state before and after an
        /// edit as Backup results and applies one or the other through Restore. The model is looked
        /// up again by ObjectId each time, so the step still finds it after it was removed and
        /// re-added with the same Id.
        /// </summary>
        public class HistoryModifyStep : HistoryStep<ARModelsController>
        {
            /// <summary>
            /// oldData is what Undo restores; newData is what Redo restores, and it is replaced
            /// when later steps are merged in.
            /// </summary>
            private ARModelEditor oldData;
            private ARModelEditor newData;

            public Guid ObjectId { get; private set; }

            /// <summary>
            /// The delegate receives a Backup of obj rather than obj itself, so only the snapshot
            /// records the modification.
            /// </summary>
            public HistoryModifyStep(ARModelEditor obj, Func<ARModelEditor, ARModelEditor> modification)
            {
                this.ObjectId = obj.Id;
                oldData = obj.Backup();
                newData = modification(obj.Backup());
            }

            public HistoryModifyStep(ARModelEditor before, ARModelEditor after)
            {
                this.ObjectId = before.Id;
                oldData = before.Backup();
                newData = after.Backup();
            }

            /// <summary>
            /// Throws when no model with ObjectId is in the scene, so steps must be undone and
            /// redone in the order History recorded them.
            /// </summary>
            public override void Redo(ARModelsController ctrl)
            {
                var obj = ctrl.SceneController.GetModel(ObjectId) ??
                          throw new ArgumentException("Object not found");
                obj.Restore(newData);
            }

            public override void Undo(ARModelsController ctrl)
            {
                var obj = ctrl.SceneController.GetModel(ObjectId) ??
                          throw new ArgumentException("Object not found");
                obj.Restore(oldData);
            }

            /// <summary>
            /// Merges a following edit of the same model into this step so that a drag becomes one
            /// undo entry. The check compares the merged end state with this step's start for
            /// position (including Frame), rotation and scale; if more than one of them would
            /// differ, the steps stay separate. Example: three move steps merge into one, but a
            /// following rotation makes rotation a second changed kind, so it is refused.
            /// </summary>
            public override bool TryConsolidate(HistoryStep<ARModelsController> next)
            {
                if (next is not HistoryModifyStep modifyStep || modifyStep.ObjectId != ObjectId)
                {
                    return false;
                }

                var positionChanged = modifyStep.newData.PositionOffset != oldData.PositionOffset ||
                                      modifyStep.newData.Frame != oldData.Frame;
                var rotationChanged = modifyStep.newData.RotationOffset != oldData.RotationOffset;
                var scaleChanged = modifyStep.newData.Scale != oldData.Scale;
                if (new[] {positionChanged, rotationChanged, scaleChanged}.Count(x => x) > 1)
                {
                    return false;
                }

                newData = modifyStep.newData;
                
                return true;
            }

            /// <summary>
            /// Unconditional merge used by HistoryMultiModifyStep: it takes the next step's end
            /// state without the per-kind check and only refuses a different object.
            /// </summary>
            public void Consolidate(HistoryModifyStep nextStep)
            {
                if (nextStep.ObjectId != this.ObjectId)
                {
                    throw new Exception("Cannot consolidate steps for different objects");
                }

                newData = nextStep.newData;
            }
        }
        /// <summary>
        /// Records a model addition. A snapshot is taken at construction; Undo removes the model
        /// with that Id and Redo adds the snapshot back.
        /// </summary>
        public class HistoryAddStep : HistoryStep<ARModelsController>
        {
            private ARModelEditor obj;

            public HistoryAddStep(ARModelEditor obj)
            {
                this.obj = obj.Backup();
            }
            
            public override void Undo(ARModelsController ctrl)
            {
                var existing = ctrl.SceneController.GetModel(obj.Id);
                if (existing == null)
                {
                    throw new ArgumentException("Object not found");
                }

                // Clears the hover outline when the removed model is the one under the cursor, so
                // the outline is not left on an object that is no longer in the scene.
                if (ReferenceEquals(ctrl.hoverModel, existing))
                {
                    ObjectOutlineController.SetHover(null, null);
                }
                
                ctrl.SceneController.RemoveObject(existing.Id);
            }

            public override void Redo(ARModelsController ctrl)
            {
                // The scene receives a Backup of the stored snapshot, not the snapshot itself, so
                // the stored object is never handed to the scene.
                var backup = obj.Backup();
                ctrl.SceneController.AddModel(backup);
            }
        }
        
        /// <summary>
        /// A removal is an addition run backwards. The snapshot is taken when the step is built,
        /// which must happen while the model still holds its state; Undo re-adds the model and Redo
        /// removes it again.
        /// </summary>
        public class HistoryRemoveStep : HistoryAddStep
        {
            public HistoryRemoveStep(ARModelEditor obj) : base(obj)
            {
            }

            public override void Undo(ARModelsController ctrl)
            {
                base.Redo(ctrl);
            }

            public override void Redo(ARModelsController ctrl)
            {
                base.Undo(ctrl);
            }
        }

        /// <summary>
        /// Groups the steps of one user action. Undo walks them last to first, so a step that
        /// depends on an earlier one is reverted before that earlier one is.
        /// </summary>
        public class HistoryCompositeStep : HistoryStep<ARModelsController>
        {
            private readonly HistoryStep<ARModelsController>[] steps;

            public HistoryCompositeStep(IEnumerable<HistoryStep<ARModelsController>> steps)
            {
                this.steps = steps.ToArray();
            }

            public override void Undo(ARModelsController ctrl)
            {
                steps.Reverse().ForEach(x => x.Undo(ctrl));
            }

            public override void Redo(ARModelsController ctrl)
            {
                steps.ForEach(x => x.Redo(ctrl));
            }
        }

        /// <summary>
        /// Like the composite step but holds only modify steps, which lets a whole multi-model drag
        /// merge with the next drag frame into one entry.
        /// </summary>
        public class HistoryMultiModifyStep : HistoryStep<ARModelsController>
        {
            private readonly HistoryModifyStep[] steps;

            public HistoryMultiModifyStep(IEnumerable<HistoryModifyStep> steps)
            {
                this.steps = steps.ToArray();
            }

            public override void Undo(ARModelsController ctrl)
            {
                steps.Reverse().ForEach(x => x.Undo(ctrl));
            }

            public override void Redo(ARModelsController ctrl)
            {
                steps.ForEach(x => x.Redo(ctrl));
            }

            /// <summary>
            /// Merges only when both steps cover the same number of models and every model here has
            /// a step with the same ObjectId in the next one. All pairs are built and checked
            /// before any Consolidate call, so a failed match leaves every step unchanged. Example:
            /// dragging models A and B over ten frames yields one entry holding their start and
            /// final states.
            /// </summary>
            public override bool TryConsolidate(HistoryStep<ARModelsController> next)
            {
                if (next is not HistoryMultiModifyStep nextStep || this.steps.Length != nextStep.steps.Length)
                {
                    return false;
                }

                var pairs = steps.Select(x =>
                    (first: x, second: nextStep.steps.FirstOrDefault(y => y.ObjectId == x.ObjectId))).ToArray();
                if (pairs.Any(x => x.second == null))
                {
                    return false;
                }

                foreach ((HistoryModifyStep first, HistoryModifyStep second) in pairs)
                {
                    first.Consolidate(second);
                }

                return true;
            }
        }

        /// <summary>
        /// Maximum length, in world units, of the rays cast in this controller.
        /// </summary>
        public const float RaycastDistance = 100f;
        /// <summary>
        /// Layer masks passed to the Physics raycasts: the environment mask for ground and
        /// surfaces, the model mask for picking and the manipulator mask for gizmo handles.
        /// </summary>
        public const int RaycastEnvironmentMask = 512;
        private const int RaycastModelMask = 2048;
        private const int RaycastManipulatorMask = 1024;
        /// <summary>
        /// Degrees of rotation per full viewport width of horizontal drag when spinning a
        /// non-sticker placement preview.
        /// </summary>
        private const float FreeRotationScreenspaceSensitivity = 720f;
        /// <summary>
        /// Gizmo scale per world unit of camera distance; also scales the spacing of the sticker
        /// normal samples.
        /// </summary>
        private const float ManipulatorScaleMultiplier = 0.05f;
        private const float StickerDefaultGroundOffset = 0.03f;
        /// <summary>
        /// Route distance a clone is shifted when its asset has no stacking length.
        /// </summary>
        private const float DefaultCloneOffset = 5f;
        private const float DefaultModelSize = 0.5f;
        /// <summary>
        /// During aligned ground snapping, a measured tilt beyond this many degrees is dropped
        /// instead of applied.
        /// </summary>
        private const float MaxSnappingAngle = 30f;
        /// <summary>
        /// Route distance ahead of the camera where the placement line sits; used by next/previous
        /// navigation and for one-time sound frames.
        /// </summary>
        private const float PlacementLineOffset = 8f;
        private const float StickerRotationSpeed = 2f;
        private const float MaxAlignRange = 100f;

        /// <summary>
        /// Set by Init; model lookup, adding, removal and route math all go through it.
        /// </summary>
        public ARSceneControllerEditor SceneController { get; private set; }

        public History<ARModelsController> History { get; private set; }

        public event Action HistoryChanged;

        public event Action SelectionChanged;

        public event Action<CursorStyle> PointerManipulation;

        /// <summary>
        /// While true, delete, clone, flip and ground snap of the selection do nothing, and
        /// RefreshToolState hides the gizmo.
        /// </summary>
        public bool HideFloatingController { get; set; }

        public event Action ModelsChanged;

        public event Action ModelDragEnded;

        public event Action<Tool> ChangeToolButton;

        /// <summary>
        /// Holds ids rather than models; SelectedModels resolves them through the scene on every
        /// read.
        /// </summary>
        private HashSet<Guid> selectedModels = new HashSet<Guid>();
        private static readonly string XAxisTag = "XAxis";
        private static readonly string YAxisTag = "YAxis";
        private static readonly string ZAxisTag = "ZAxis";
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Model and sound helper last found under the cursor by OnHover; OnDrag starts free
        /// manipulation only when the drag begins over the hovered model.
        /// </summary>
        private ARModelEditor hoverModel = null;
        private ARPlaySoundHelper hoverSoundHelper = null;
        /// <summary>
        /// Sound helper being dragged: taken from the hover helper on the first drag frame and
        /// cleared in OnDragEnd.
        /// </summary>
        private ARPlaySoundHelper selectedSoundHelper = null;
        /// <summary>
        /// Filter applied on every selection path; the default accepts everything, including null.
        /// </summary>
        private Func<ARModelEditor, bool> selectionValidator = _ => true;
        private ARScenePositionController positioningController;
        /// <summary>
        /// Id of the latest clone made by CloneModel; SetPlacementModel selects it when place mode
        /// ends, then resets it.
        /// </summary>
        private Guid lastClonedModelId = Guid.Empty;
        
        /// <summary>
        /// Receives the new replace-mode state on each toggle.
        /// </summary>
        public Action<bool> ReplaceAction;
        public Action<ARModelEditor> PlacementModeFinished;
        public Action ReplacementFinished;

        /// <summary>
        ///  Returns all ARModelEditor objects in the current editor scene
        /// </summary>
        public IReadOnlyCollection<ARModelEditor> Models => SceneController.GetModels().ToArray();

        public IReadOnlyCollection<Guid> SelectedModelIds => selectedModels;

        /// <summary>
        /// Ids whose model is gone are skipped, so this can be shorter than SelectedModelIds until
        /// SanitizeSelection runs.
        /// </summary>
        public IReadOnlyCollection<ARModelEditor> SelectedModels => selectedModels
            .Select(x => SceneController.GetModel(x))
            .Where(x => x != null).ToArray();

        public bool PlaceMode { get; private set; }

        /// <summary>
        /// Route distance seen by the previous OnPointDrag call; null between drags.
        /// </summary>
        private float? keyframeDragStartPos = null;

        private bool replacementMode = false;
  
        public IVideoPlayer VideoPlayer { get; private set; }

        /// <summary>
        /// Placement preview. It is added as a scene helper, not a model, and becomes a real model
        /// only when cloned in OnClick or OnDragEnd.
        /// </summary>
        private ARModelEditor previewModel = null;
        /// <summary>
        /// Whether AutoSideFlip has flipped the preview; compared with the side of the route the
        /// cursor is on.
        /// </summary>
        private bool previewModelSideFlipped = false;

        private GameObject usedManipulatorTool;
        /// <summary>
        /// Static, so gizmos created once are shared by every controller instance; the slots are
        /// indexed by (int)Tool for tools below Tool.Replace.
        /// </summary>
        private static readonly GameObject[] ManipulatorTools = new GameObject[3];
        /// <summary>
        /// Gizmo axis under the pointer, set by RaycastManipulators; OnDrag uses gizmo manipulation
        /// only when this is not None.
        /// </summary>
        private ManipulatorAxis activeAxis = ManipulatorAxis.None;
        /// <summary>
        /// Sticker spin in degrees about the surface normal. The scroll wheel drives it, and it is
        /// reset when a new sticker preview is made.
        /// </summary>
        private float stickerRotation = 0;

        private IUiAnalyticsManager? analytics;
        
        /// <summary>
        /// Static clipboard shared by all instances. Each entry is a model snapshot paired with its
        /// route distance from the first copied model.
        /// </summary>
        private static List<(ARModelEditor model, float relativeDistance)> Clipboard { get; set; } = new();

        public ARRoute Route { get; set; }

        public ARControllerInputHandler ARInputHandler { get; private set; }
        
        
        public Tool ActiveTool { get; private set; }

        private ARModelManipulationHelper manipulator;
        void Start()
        {
            VideoPlayer = IoC.Get<IVideoPlayer>();
        }

        /// <summary>
        /// Must be called before use: Update, LateUpdate and the input callbacks read the
        /// SceneController, History and ARInputHandler set up here.
        /// </summary>
        public void Init(ARSceneControllerEditor sceneController, ARScenePositionController positioningController,
            IUiAnalyticsManager analytics)
        {
            this.SceneController = sceneController;
            this.analytics = analytics;
            this.positioningController = positioningController;

            manipulator = new ARModelManipulationHelper(analytics);

            // Gizmos are created only while the static slots are empty, so a second Init reuses
            // the same instances. All of them are then hidden until a selection shows one.
            if (ManipulatorTools[(int)Tool.Move] == null)
            {
                ManipulatorTools[(int)Tool.Move] =
                    Instantiate(Resources.Load<GameObject>("TranslationTool"));
                ManipulatorTools[(int)Tool.Rotate] =
                    Instantiate(Resources.Load<GameObject>("RotationTool"));
                ManipulatorTools[(int)Tool.Scale] =
                    Instantiate(Resources.Load<GameObject>("ScaleTool"));
            }

            ManipulatorTools.ForEach(x => x.SetActive(false));

            History = new History<ARModelsController>(this, analytics);
            History.HistoryChanged += () => HistoryChanged?.Invoke();
            // Whenever History raises OnStepAction, the gizmo, sound helpers and selection are
            // brought in line with the restored scene before listeners hear that the models
            // changed.
            History.OnStepAction += () =>
            {
                RefreshToolState();
                RefreshSoundHelpers();
                SanitizeSelection();
                ModelsChanged?.Invoke();
            };

            // Press, click and drag-end arrive as callbacks; drag and hover frames are polled from
            // the handler in Update.
            ARInputHandler = new ARControllerInputHandler();
            ARInputHandler.OnDownAction += this.OnDown;
            ARInputHandler.OnClickAction += this.OnClick;
            ARInputHandler.OnDoubleClickAction += this.OnDoubleClick;
            ARInputHandler.OnDragEndAction += (_, button) => this.OnDragEnd(button);
            RegisterCallbacks();
        }
        
        public void SetSelectionValidator(Func<ARModelEditor, bool> validator)
        {
            // Passing null restores the accept-all filter.
            this.selectionValidator = validator ?? (_ => true);
        }

        public void StopEditMode()
        {
            // Passing null data also leaves place mode and drops the preview.
            SetPlacementModel(null, null);
            SelectModels(new Guid[] { }, false);
            ObjectOutlineController.SetHover(null, null);
        }

        /// <summary>
        /// New models start 10 route units ahead of the camera with the asset's base rotation and
        /// scale. The selection is cleared without the selection analytics event.
        /// </summary>
        public void AddModel(ARAssetData data, string assetPath)
        {
            var model = new ARModelEditor(data, assetPath)
            {
                Name = data.Name,
                Frame = SceneController.GetFrame(SceneController.CurrentDistance + 10f),
                RotationOffset = Quaternion.Euler(data.Rotation.ToUnityVector()),
                Scale = data.Scale.ToUnityVector(),
            };
            SceneController.AddModel(model);
            History.Record(new HistoryAddStep(model));

            SelectModels(new Guid[] { }, false);
            ModelsChanged?.Invoke();

            ShowTool();
        }

        /// <summary>
        /// Ignored while the floating controller is hidden. The history step is built before
        /// RemoveObject because its constructor snapshots the model.
        /// </summary>
        public void RemoveModel(ARModelEditor obj)
        {
            if (obj == null || HideFloatingController)
            {
                return;
            }
            
            History.Record(new HistoryRemoveStep(obj));
            SceneController.RemoveObject(obj.Id);
            ModelsChanged?.Invoke();
            
            // SanitizeSelection returns true only when the removed model was selected and has now
            // been dropped; only then are the outline and listeners updated.
            if (!SanitizeSelection())
            {
                return;
            }
            
            ObjectOutlineController.SetSelection(SelectedModels);
            SelectionChanged?.Invoke();
        }
        
        /// <summary>
        /// Removes every selected model that still exists, as one composite undo entry. Ids without
        /// a model are skipped, and nothing is recorded if none remain.
        /// </summary>
        public void RemoveSelectedModels()
        {
            if (selectedModels.Count == 0 || HideFloatingController)
            {
                return;
            }
            
            List<HistoryStep<ARModelsController>> steps = new List<HistoryStep<ARModelsController>>();

            var removedModelTags = new HashSet<string>();
            foreach (var id in selectedModels)
            {
                var obj = SceneController.GetModel(id);
                if (obj == null)
                {
                    continue;
                }
                
                steps.Add(new HistoryRemoveStep(obj));
                // Only each model's first tag is reported and duplicates collapse; for example,
                // three models tagged cone and one tagged barrier report the two tags joined by a
                // comma.
                if (obj.Data.Tags.Count > 0)
                {
                    removedModelTags.Add(obj.Data.Tags[0]);
                }
                SceneController.RemoveObject(obj.Id);
            }

            if (steps.Count == 0)
            {
                return;
            }

            analytics.SendModelRemoveInteractionEventAsync(selectedModels.Count, String.Join(',', removedModelTags)).AsyncCall();
            
            // The selection is emptied only after the analytics call, which still reports the old
            // count.
            selectedModels = new HashSet<Guid>();
            
            ObjectOutlineController.ClearSelection();
            
            History.Record(new HistoryCompositeStep(steps));
            ModelsChanged?.Invoke();
            SelectionChanged?.Invoke();
            RefreshToolState();
            RefreshSoundHelpers();
            
            // Deleting in replace mode also leaves replace mode and switches the tool button back
            // to Move.
            if (replacementMode)
            {
                this.ChangeReplaceMode();
                ChangeToolButton?.Invoke(Tool.Move);
            }
        }

        public void CloneSelectedModelsReverse()
        {
            CloneSelectedModelsInternal(true);
        }

        public void CloneSelectedModels()
        {
            CloneSelectedModelsInternal(false);
        }
        /// <summary>
        /// Clones each selected model as one composite undo entry and then selects the clones.
        /// Barrier models are placed with AlignsToReferenceObject against their source; others are
        /// shifted along the route by GetModelCloneOffset, in the opposite direction when reverse
        /// is set. Models farther than MaxAlignRange from the camera are not cloned.
        /// </summary>
        private void CloneSelectedModelsInternal(bool reverse)
        {
            if (selectedModels.Count == 0 || HideFloatingController)
            {
                return;
            }

            List<HistoryStep<ARModelsController>> steps = new List<HistoryStep<ARModelsController>>();

            var cloneModel = new List<ARModelEditor>();
            
            var clonedModelTags = new HashSet<string>();
            foreach (var id in selectedModels)
            {
                var obj = SceneController.GetModel(id);

                var isBarrier = obj.HasTag("barrier");
                (ARModelEditor clone, HistoryAddStep step) = CloneModelInternal(obj, null, true, isBarrier, reverse);
                if (clone != null)
                {
                    steps.Add(step);
                    cloneModel.Add(clone);
                    if (clone.Data.Tags.Count > 0)
                    {
                        clonedModelTags.Add(clone.Data.Tags[0]);
                    }
                }
            }

            analytics.SendModelDuplicateInteractionEventAsync(selectedModels.Count, String.Join(',', clonedModelTags)).AsyncCall();
            
            if (steps.Count == 0)
            {
                return;
            }

            History.Record(new HistoryCompositeStep(steps));
            ModelsChanged?.Invoke();
            SelectModels(cloneModel.Select(x => x.Id).ToArray(), false);
        }
        
        public void FlipSelectedModels()
        {
            if (selectedModels.Count == 0 || HideFloatingController)
            {
                return;
            }

            // Only models whose rotation actually changes add a step.
            var steps = SelectedModels.Select(FlipModel).Where(x => x != null).ToArray();
            if (steps.Length == 0)
            {
                return;
            }

            analytics.SendModelFlipInteractionEventAsync(steps.Length).AsyncCall();
            
            History.Record(new HistoryCompositeStep(steps));
        }

        public void FallSelectedModels()
        {
            if (selectedModels.Count == 0 || HideFloatingController)
            {
                return;
            }
            
            // Stickers, and models whose snap leaves position and rotation unchanged, give null
            // and are dropped.
            var steps = SelectedModels.Select(SnapModelOnGround).Where(x => x != null).ToArray();
            if (steps.Length == 0)
            {
                return;
            }

            analytics.SendModelAlignToGroundInteractionEventAsync(steps.Length).AsyncCall();
            History.Record(new HistoryCompositeStep(steps));
        }

        /// <summary>
        /// True when the model lies within MaxAlignRange route units of the camera's frame. For
        /// example, with the camera at 500, a model at 560 passes (60) and one at 620 fails (120).
        /// </summary>
        bool CanAlign(ARModelEditor obj)
        {
            return Math.Abs(Route.GetDistanceForFrame(obj.Frame) - Route.GetDistanceForFrame(SceneController.CurrentFrame)) < MaxAlignRange;
        }

        public void AlignSelectedModels()
        {
            // barrier align accepted only
            var barriers = SelectedModels.Where(model => model.HasTag("barrier"));

            // Sorted by frame, so each barrier is aligned to its predecessor along the route.
            List<ARModelEditor> sBarriers = barriers.OrderBy(a => (float) a.Frame).ToList();

            
            var steps = new List<HistoryModifyStep>();

            // Each barrier from the second on is aligned to the one before it, with the last
            // argument true only for the first pair. A modify step is recorded for every barrier,
            // including the first, which stays in place. A pair where either barrier is beyond
            // MaxAlignRange is left as it is.
            for (int i = 0 ; i < sBarriers.Count(); i++)
            {
                var before = sBarriers[i].Backup();
                if (i > 0 )
                {
                    if (CanAlign(sBarriers[i]) && CanAlign(sBarriers[i-1]))
                    {
                        SceneController.AlignsToReferenceObject(sBarriers[i], sBarriers[i - 1], i == 1);
                    }
                }
                steps.Add(new HistoryModifyStep(before, sBarriers[i]));
            }

            analytics.SendModelAlignToRowInteractionEventAsync(steps.Count).AsyncCall();
            
            if (steps.Count > 0)
            {
                History.Record(new HistoryCompositeStep(steps));
                ModelsChanged?.Invoke(); 
            }
        }

        /// <summary>
        /// Toggles replace mode and notifies ReplaceAction; entering it drops any placement
        /// preview.
        /// </summary>
        public void ChangeReplaceMode()
        {
            replacementMode = !replacementMode;
            ReplaceAction?.Invoke(replacementMode);

            if (replacementMode)
            {
                this.RemovePreviewModel();
            }
        }

        /// <summary>
        /// Adds or removes one model, as for Shift- and Control-clicks. A model rejected by the
        /// validator leaves the selection untouched and fires nothing.
        /// </summary>
        public void SelectModel(ARModelEditor model, bool selectOn)
        {
            if (!selectionValidator.Invoke(model))
            {
                return;
            }

            if (selectOn)
            {
                selectedModels.Add(model.Id);
            }
            else
            {
                selectedModels.Remove(model.Id);
            }
            SanitizeSelection();

            ObjectOutlineController.SetSelection(SelectedModels);

            analytics.SendModelSelectionChangedInteractionEventAsync(selectedModels.Count).AsyncCall();
            
            SelectionChanged?.Invoke();
            RefreshToolState();
            RefreshSoundHelpers();
        }

        /// <summary>
        /// Replaces the whole selection, with null treated as empty. Each id is checked by the
        /// validator against GetModel, which can pass null for an unknown id. directSelect false
        /// suppresses only the analytics event.
        /// </summary>
        public void SelectModels(Guid[] ids = null, bool directSelect = true)
        {
            ids ??= Array.Empty<Guid>();
            ids = ids.Where(id => selectionValidator.Invoke(SceneController.GetModel(id))).ToArray();

            this.selectedModels = new HashSet<Guid>(ids);

            SanitizeSelection();
            
            ObjectOutlineController.SetSelection(SelectedModels);

            if (directSelect)
            {
                analytics.SendModelSelectionChangedInteractionEventAsync(selectedModels.Count).AsyncCall();
            }
            
            SelectionChanged?.Invoke();
            RefreshToolState();
            RefreshSoundHelpers();
        }

        public void CloseSelection()
        {
            // Unlike the other internal clears, this sends the selection analytics event.
            SelectModels(new Guid[] { });

            if (replacementMode)
            {
                this.ChangeReplaceMode();
                ChangeToolButton?.Invoke(Tool.Move);
            }
        }

        /// <summary>
        /// Drops ids whose model is no longer in the scene. Example: with {A, B} selected and B
        /// deleted, one of two ids survives, the set becomes {A} and true is returned. When every
        /// id is still present it returns false and does nothing else.
        /// </summary>
        public bool SanitizeSelection()
        {
            var allObjects = this.Models;
            var filteredIds = selectedModels.Where(id => allObjects.Any(x => id == x.Id)).ToArray();
            if (filteredIds.Length == selectedModels.Count)
            {
                return false;
            }

            selectedModels = new HashSet<Guid>(filteredIds);
            // First cannot fail here because filteredIds holds only ids found in allObjects.
            ObjectOutlineController.SetSelection(selectedModels.Select(x => allObjects.First(y => y.Id == x)));
            RefreshToolState();
            RefreshSoundHelpers();
            return true;
        }
        
        /// <summary>
        /// Snapshots are ordered by frame, so the earliest model gets relative distance 0. Example:
        /// models at route distances 120, 130 and 150 store 0, 10 and 30, and pasting at 400 places
        /// them at 400, 410 and 430. An empty selection keeps the previous clipboard.
        /// </summary>
        public void CopySelectionToClipboard()
        {
            if (selectedModels.Count == 0)
            {
                return;
            }

            Clipboard.Clear();
            var models = selectedModels.Select(x => SceneController.GetModel(x))
                .Where(x => x != null).OrderBy(x => x.Frame).Select(x => x.Backup()).ToList();
            
            Clipboard.AddRange(models.Select(x =>
                (x,  SceneController.GetDistance(x.Frame) - SceneController.GetDistance(models.First().Frame))));
        }
        
        public void PasteFromClipboard(float distance)
        {
            // distance is where the first copied model lands; the others keep their stored spacing
            // after it.
            var steps = PasteFromClipboardInternal(distance, Clipboard);
            if (steps.Count == 0)
            {
                return;
            }

            History.Record(new HistoryCompositeStep(steps));

            SanitizeSelection();
            RefreshToolState();
            RefreshSoundHelpers();

            ModelsChanged?.Invoke();
        }

        /// <summary>
        /// Each entry is snapshotted again with its Id cleared before AddModel. An entry whose
        /// target frame falls outside 0 to FrameCount-1 is skipped, so a paste near the route end
        /// can add only some of the models. The selection is set even when nothing was added, which
        /// clears it.
        /// </summary>
        List<HistoryStep<ARModelsController>> PasteFromClipboardInternal(float distance, ICollection<(ARModelEditor, float )> source)
        {
            var steps = new List<HistoryStep<ARModelsController>>();
            var newModels = new List<ARModelEditor>();
            if (source.Count == 0)
            {
                return steps;
            }

            
            foreach ((ARModelEditor model, float mDistance) in source)
            {
                var copy = model.Backup();
                copy.Id = Guid.Empty;
                copy.Frame = SceneController.GetFrame(distance + mDistance);
                if (copy.Frame < 0 || copy.Frame >= SceneController.FrameCount)
                {
                    continue;
                }
                
                SceneController.AddModel(copy);
                newModels.Add(copy);
                steps.Add(new HistoryAddStep(copy));
            }

            SelectModels(newModels.Select(x => x.Id).ToArray(), false);
            return steps;
        }

        /// <summary>
        /// Drags the selection along the route. The first call only records the start distance;
        /// each later call shifts every selected model's frame by the distance moved since the
        /// previous call, so calls at 200, 205 and 203 shift by +5 and then -2. Each call records a
        /// HistoryMultiModifyStep for History to merge, and OnPointDragEnd ends the drag.
        /// </summary>
        public void OnPointDrag(float distance)
        {
            var historySteps = new List<HistoryModifyStep>();
            if (!keyframeDragStartPos.HasValue)
            {
                keyframeDragStartPos = distance;
                return;
            }
            
            var delta = distance - keyframeDragStartPos.Value;

            foreach (var model in SelectedModels)
            {
                var backup = model.Backup();

                model.Frame = SceneController.GetFrame(model.Frame, delta);

                historySteps.Add(new HistoryModifyStep(backup, model));
            }
            History.Record(new HistoryMultiModifyStep(historySteps));

            keyframeDragStartPos = distance;
            
            RefreshToolState();
            RefreshSoundHelpers();
            ModelsChanged?.Invoke();
        }

        public void OnPointDragEnd()
        {
            // Cleared so that the next drag's first call records a new start instead of jumping.
            keyframeDragStartPos = null;
            analytics.SendModelMoveInteractionEventAsync(selectedModels.Count).AsyncCall();
            History.SealLastStep();
        }

        private void RefreshToolState()
        {
            // The gizmo shows only with a non-empty selection while the floating controller is not
            // hidden.
            if (selectedModels.Count > 0 && !HideFloatingController)
            {
                this.ShowTool();
            }
            else
            {
                this.HideTool();

            }
        }

        /// <summary>
        /// Rebuilds sound helpers from scratch. All existing ARPlaySoundHelper helpers are removed,
        /// and one is added back only when exactly one model is selected and it is a one-time
        /// sound. ToList fixes the helper list before any helper is removed.
        /// </summary>
        private void RefreshSoundHelpers()
        {
            foreach (var helper in SceneController.GetHelpers().ToList())
            {
                if (helper is ARPlaySoundHelper)
                {
                    SceneController.RemoveObject(helper.Id);
                }
            }

            if (selectedModels.Count != 1)
            {
                return;
            }

            var selectedModelId = selectedModels.First();
            var selectedModel = SceneController.GetModel(selectedModelId);
            if (selectedModel == null || !selectedModel.IsOneTimeSound)
            {
                return;
            }
            
            SceneController.AddHelper(new ARPlaySoundHelper(selectedModel));
        }

        /// <summary>
        /// Handles three cases. In replace mode it swaps the asset of every selected model, with
        /// one undo entry per model, and reports ReplacementFinished. Otherwise, valid data and
        /// path enter place mode with a fresh preview and an empty selection. Leaving place mode
        /// after a placement selects the last placed clone and reports it through
        /// PlacementModeFinished.
        /// </summary>
        public void SetPlacementModel(ARAssetData data, string assetPath)
        {
            bool prevPlaceMode = PlaceMode;
            PlaceMode = data != null && !replacementMode && !string.IsNullOrEmpty(assetPath);

            RemovePreviewModel();

            if (replacementMode)
            {
                if (data == null)
                {
                    return;
                }
                
                var models = this.SelectedModels;
                foreach (var model in models)
                {
                    var before = model.Backup();
                    model.ReplaceObject(data, assetPath);
                    var historyStep = new HistoryModifyStep(before, model);
                    this.History.Record(historyStep);
                }
                
                analytics.SendModelReplaceInteractionEventAsync(models.Count).AsyncCall();
                this.ReplacementFinished?.Invoke();
            }
            else if (PlaceMode)
            {
                AddPreviewModel(data, assetPath);
                SelectModels(new Guid[] { }, false);
            }
            else if (prevPlaceMode && lastClonedModelId != Guid.Empty)
            {
                SelectModels(new [] {lastClonedModelId}, false);
                if (SceneController.GetARObject(lastClonedModelId) is ARModelEditor model)
                {
                    this.PlacementModeFinished?.Invoke(model);
                }
            }

            // Reached in every case except replace mode with null data, which returns early.
            lastClonedModelId = Guid.Empty;
        }

        /// <summary>
        /// Used for placing: with offset 0 the clone keeps the preview's frame, appendName false
        /// keeps its name, and its id is kept for SetPlacementModel.
        /// </summary>
        private void CloneModel(ARModelEditor obj, float? offset = null, bool select = true, bool appendName = true)
        {
            var result = CloneModelInternal(obj, offset, appendName);
            if (result.model == null)
            {
                return;
            }

            lastClonedModelId = result.model.Id;
            History.Record(result.step);
            ModelsChanged?.Invoke();

            if (select)
            {
                SelectModels(new[] { result.model.Id }, false);
            }
        }
        
        /// <summary>
        /// Returns (null, null) when obj is null or outside the align range. A name is suffixed
        /// once, so "Cone" becomes "Cone (clone)" and cloning that again keeps the name. The clone
        /// is added to the scene before it is positioned; a non-aligned clone moves along the route
        /// by offset, or by GetModelCloneOffset when offset is null, negated when reverse is set.
        /// </summary>
        private (ARModelEditor model, HistoryAddStep step) CloneModelInternal(ARModelEditor obj, float? offset = null, bool appendName = true, bool align = false, bool reverse = false)
        {
            if (obj == null || !CanAlign(obj))
            {
                return (null, null);
            }
            
            var clone = obj.Backup();
            clone.Id = Guid.Empty;
            if (appendName && !clone.Name.EndsWith("(clone)"))
            {
                clone.Name += " (clone)";
            }
            
            
            SceneController.AddModel(clone);
            if (align)
            {
                SceneController.AlignsToReferenceObject(clone, obj, true, reverse);
            }
            else
            {
                clone.Frame = SceneController.GetFrame(clone.Frame, (offset ?? GetModelCloneOffset(obj)) * (reverse ? -1 : 1));
            }
            

            return (clone, new HistoryAddStep(clone));
        }

        /// <summary>
        /// Mirrors the model's extra rotation on top of the asset's base rotation. The extra part
        /// is split into Euler angles; yaw becomes 180 minus yaw, pitch is negated and roll is
        /// kept, then they are recombined as yaw, pitch, roll before the base rotation. Example:
        /// extra yaw 30 and pitch 10 become yaw 150 and pitch -10. Returns a step only if the
        /// rotation changed.
        /// </summary>
        private HistoryStep<ARModelsController> FlipModel(ARModelEditor model)
        {
            if (model == null)
            {
                return null;
            }

            var backup = model.Backup();

            var originalRotation = Quaternion.Euler(model.Data.Rotation.ToUnityVector());
            var additionalRotation = model.RotationOffset * Quaternion.Inverse(originalRotation);

            var yRot = 180 - additionalRotation.eulerAngles.y;
            var xRot = -additionalRotation.eulerAngles.x;
            var zRot = additionalRotation.eulerAngles.z;

            model.RotationOffset = Quaternion.Euler(0, yRot, 0)
                                   * Quaternion.Euler(xRot, 0, 0)
                                   * Quaternion.Euler(0, 0, zRot)
                                   * originalRotation;

            if (backup.RotationOffset != model.RotationOffset)
            {
                return new HistoryModifyStep(backup, model);
            }

            return null;
        }

        /// <summary>
        /// Stickers are never snapped. Assets with a stacking length or width get the four-probe
        /// snap, which also tilts them; all others get only a height change.
        /// </summary>
        public HistoryStep<ARModelsController> SnapModelOnGround(ARModelEditor model)
        {
            if (model == null)
            {
                return null;
            }
            
            var backup = model.Backup();
            if (model.HasTag("sticker"))
            {
                return null;
            }

            if (model.Data.StackingLength != 0 || model.Data.StackingWidth != 0)
            {
                SnapModelOnGroundAligned(model);
            }
            else
            {
                SnapModelOnGroundSimple(model);
            }

            if (backup.PositionOffset != model.PositionOffset || backup.RotationOffset != model.RotationOffset)
            {
                return new HistoryModifyStep(backup, model);
            }

            return null;
        }

        /// <summary>
        /// Lays a sticker instance onto a surface. Up follows the surface normal and forward is the
        /// cross of the normal with the camera's left, before the asset's base rotation is applied.
        /// On surfaces more than 35 degrees from level, the sticker is turned about the normal so
        /// forward follows the uphill direction plus the scroll spin; on flatter ground only the
        /// spin is applied. The moved instance is then handed to UpdateModelOffset.
        /// </summary>
        private void SnapModelPerpendicular(ARModelEditor model, Vector3 normal, Vector3 point)
        {
            var cameraPlaneNormal = -SceneController.ARCamera.transform.right;

            var yProjectOnClamped = Vector3.Cross(normal, cameraPlaneNormal).normalized;

            var newRotation = Quaternion.LookRotation(yProjectOnClamped, normal);

            if (Input.mouseScrollDelta.y != 0)
            {
                stickerRotation += Input.mouseScrollDelta.y * StickerRotationSpeed;
                // Each scroll unit adds 2 degrees. C# % keeps the sign, so the angle stays
                // strictly between -360 and 360; for example, 359 plus 2 gives 361, which becomes
                // 1.
                stickerRotation = stickerRotation % 360;
            }

            model.Instance.transform.rotation = newRotation * Quaternion.Euler(model.Data.Rotation.ToUnityVector());

            model.Instance.transform.position = point;

            if (Vector3.Angle(normal, Vector3.up) > 35)
            {
                var projectOnPlanePlaneNormal = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
                var rotationOffset = Quaternion.AngleAxis(Vector3.SignedAngle(yProjectOnClamped, projectOnPlanePlaneNormal, normal) + stickerRotation, normal);
                model.Instance.transform.rotation = rotationOffset * model.Instance.transform.rotation;
            }
            else if (stickerRotation != 0.0)
            {
                var rotationOffset = Quaternion.AngleAxis(stickerRotation, normal);
                model.Instance.transform.rotation = rotationOffset * model.Instance.transform.rotation;
            }
            
            SceneController.UpdateModelOffset(model);
        }

        /// <summary>
        /// Casts straight down from 10 units above the route point and stores the first returned
        /// hit's height above that point as the Y offset. For example, a route point at y 2.0 and a
        /// hit at 2.4 give 0.4. With no hit the model is left unchanged, and the X and Z offsets
        /// are always kept.
        /// </summary>
        private void SnapModelOnGroundSimple(ARModelEditor model)
        {
            var basePoint = SceneController.GetWorldPosition(model.Frame, model.PositionOffset.x);
            var point = basePoint + Vector3.up * 10;

            var results = global::Utils.PhysicsUtils.RaycastAllHitsWithinCollider(new Ray(point, Vector3.down), RaycastDistance,
                RaycastEnvironmentMask, QueryTriggerInteraction.Collide);
            if (results.Length == 0)
            {
                return;
            }

            var pointDistance = results[0].Item1.point.y - basePoint.y;
            model.PositionOffset = new Vector3(model.PositionOffset.x, pointDistance, model.PositionOffset.z);
        }

        /// <summary>
        /// Probes the ground at four points around the model: half its length forward and back, and
        /// half its width both ways along rightAxis, which is built from Vector3.left. All offsets
        /// are turned by the route orientation and the model's own yaw. The average hit height
        /// becomes the Y offset, and the slopes between opposite probes give pitch and roll. If any
        /// probe misses the ground, the model is left unchanged.
        /// </summary>
        private void SnapModelOnGroundAligned(ARModelEditor model)
        {
            var basePoint = SceneController.GetWorldPosition(model.Frame, model.PositionOffset.x);
            var point = basePoint + Vector3.up * 10;

            Quaternion RouteOrientation = SceneController.GetTrajectoryOrientation(model.Frame);

            var originalRotation = Quaternion.Euler(model.Data.Rotation.ToUnityVector());
            var additionalRotation = model.RotationOffset * Quaternion.Inverse(originalRotation);
            
            var onlyYRotation = Quaternion.Euler(0, additionalRotation.eulerAngles.y, 0);
            var rightAxis = RouteOrientation * onlyYRotation * Vector3.left;
            var forwardAxis = RouteOrientation * onlyYRotation * Vector3.forward;

            var selectPointForward = forwardAxis * GetModelLength(model) / 2;
            var selectPointRight = rightAxis * GetModelWidth(model) / 2;
            
            var f = new Ray(point + selectPointForward, Vector3.down);
            var b = new Ray(point - selectPointForward, Vector3.down);
            var r = new Ray(point + selectPointRight, Vector3.down);
            var l = new Ray(point - selectPointRight, Vector3.down);


            var fresults = global::Utils.PhysicsUtils.RaycastAllHitsWithinCollider(f, RaycastDistance, RaycastEnvironmentMask,
                QueryTriggerInteraction.Collide);
            var bresults = global::Utils.PhysicsUtils.RaycastAllHitsWithinCollider(b, RaycastDistance, RaycastEnvironmentMask,
                QueryTriggerInteraction.Collide);            
            var rresults = global::Utils.PhysicsUtils.RaycastAllHitsWithinCollider(r, RaycastDistance, RaycastEnvironmentMask,
                QueryTriggerInteraction.Collide);            
            var lresults = global::Utils.PhysicsUtils.RaycastAllHitsWithinCollider(l, RaycastDistance, RaycastEnvironmentMask,
                QueryTriggerInteraction.Collide);
            
            if (fresults.Length == 0 || bresults.Length == 0 || rresults.Length == 0 || lresults.Length == 0)
            {
                return;
            }
            
            var fHit = fresults[0].Item1;
            var bHit = bresults[0].Item1;
            var rHit = rresults[0].Item1;
            var lHit = lresults[0].Item1;

            
            var pointDistance = (fHit.point.y + bHit.point.y + rHit.point.y + lHit.point.y) / 4 - basePoint.y;
            
            // Example: length 2 puts the front and back probes 1 unit from the centre; a front hit
            // 0.2 higher than the back means a tilt of about atan(0.2/2), roughly 5.7 degrees,
            // which is under MaxSnappingAngle and is applied.
            var wideVector = fHit.point - bHit.point;        // F - B
            
            // Keeps the slope vector on the same side as the forward probe offset before the
            // signed angle is measured.
            if (Vector3.Dot(wideVector, selectPointForward) < 0)
            {
                wideVector = -wideVector;
            }

            var heightVector = rHit.point - lHit.point;
            
            if (Vector3.Dot(heightVector, selectPointRight) < 0)
            {
                heightVector = -heightVector;
            }
            
            var egModelRotate = Vector3.SignedAngle(selectPointForward, wideVector, rightAxis);
            
            // A tilt beyond plus or minus 30 degrees counts as none. Holding X or Y also
            // suppresses pitch, and Z or Y suppresses roll.
            if (egModelRotate > MaxSnappingAngle || egModelRotate < -MaxSnappingAngle || Input.GetKey(KeyCode.X) || Input.GetKey(KeyCode.Y))
            {
                egModelRotate = 0;
            }

            var egModelRotateEw = Vector3.SignedAngle(selectPointRight, heightVector, forwardAxis);


            if (egModelRotateEw > MaxSnappingAngle || egModelRotateEw < -MaxSnappingAngle || Input.GetKey(KeyCode.Z) || Input.GetKey(KeyCode.Y))
            {
                egModelRotateEw = 0;
            }

            // Rebuilt from the model's yaw only, so any earlier pitch or roll is replaced by the
            // measured slope.
            model.RotationOffset = Quaternion.Euler(0, additionalRotation.eulerAngles.y, 0)
                                   * Quaternion.Euler(egModelRotate, 0, 0)
                                   * Quaternion.Euler(0, 0, egModelRotateEw)
                                   * originalRotation;
            
            model.PositionOffset = new Vector3(model.PositionOffset.x, pointDistance, model.PositionOffset.z);
        }
        
        /// <summary>
        /// A zero stacking size falls back to DefaultModelSize, 0.5.
        /// </summary>
        private float GetModelWidth(ARModelEditor model)
        {
            if (model.Data.StackingWidth != 0)
            {
                return model.Data.StackingWidth;
            }

            return DefaultModelSize;
        }

        private float GetModelLength(ARModelEditor model)
        {
            if (model.Data.StackingLength != 0)
            {
                return model.Data.StackingLength;
            }

            return DefaultModelSize;
        }

        /// <summary>
        /// The preview gets an empty Id and starts 10 units ahead of the camera, like AddModel.
        /// Non-stickers are snapped at once, stickers reset their scroll spin, and the preview is
        /// registered through AddHelper rather than AddModel.
        /// </summary>
        private void AddPreviewModel(ARAssetData data, string assetPath)
        {
            RemovePreviewModel();

            previewModel = new ARModelEditor(data, assetPath)
            {
                Id = Guid.Empty,
                Frame = SceneController.GetFrame(SceneController.CurrentDistance + 10f),
                RotationOffset = Quaternion.Euler(data.Rotation.ToUnityVector()),
                Scale = data.Scale.ToUnityVector(),
                Name = data.Name
            };
            previewModelSideFlipped = false;

            if (!previewModel.HasTag("sticker"))
            {
                SnapModelOnGround(previewModel);
            }
            else
            {
                stickerRotation = 0;
            }

            SceneController.AddHelper(previewModel);
        }

        /// <summary>
        /// Example: a base rotation of (0, 90, 0) maps forward to about (1, 0, 0), so scale.x is
        /// used; stacking length 2, scale.x 1.5 and spacing 0.25 give 2*1.5+0.25 = 3.25. If no
        /// component exceeds 0.9, as with 45 degrees of yaw where two components are about 0.707,
        /// the factor stays 1.
        /// </summary>
        private float GetModelCloneOffset(ARModelEditor model)
        {
            var modelData = model.Data;
            if (modelData.StackingLength == 0)
            {
                return DefaultCloneOffset;
            }

            var scaleMult = 1f;

            var eg = Quaternion.Euler(modelData.Rotation.ToUnityVector()) * Vector3.forward;

            if (Mathf.Abs(eg.x) > 0.9f)
            {
                scaleMult = model.Scale.x;
            }
            else if (Mathf.Abs(eg.y) > 0.9f)
            {
                scaleMult = model.Scale.y;
            }
            else if (Mathf.Abs(eg.z) > 0.9f)
            {
                scaleMult = model.Scale.z;
            }

            return modelData.StackingLength * scaleMult + modelData.StackingLengthSpacing;
        }

        private void RemovePreviewModel()
        {
            if (previewModel != null)
            {
                SceneController.RemoveObject(previewModel.Id);
                previewModel = null; 
            }
        }

        /// <summary>
        /// Choosing any tool other than Replace leaves replace mode. Tools from Replace upward have
        /// no gizmo, so usedManipulatorTool keeps the previous gizmo, now hidden. The chosen gizmo
        /// is visible only when something is selected.
        /// </summary>
        public void SetNewTool(Tool tool)
        {
            if (tool != Tool.Replace && replacementMode)
            {
                this.ChangeReplaceMode();
            }

            this.HideTool();
            this.ActiveTool = tool;

            if (tool >= Tool.Replace) return;
            
            usedManipulatorTool = ManipulatorTools[(int)tool];
            usedManipulatorTool.SetActive(selectedModels.Count > 0);
        }

        public void ToggleTool(bool show)
        {
            if (show)
            {
                ShowTool();
            }
            else
            {
                HideTool();
            }
        }

        public void HideTool()
        {
            // Unity's bool conversion treats both a missing and a destroyed object as false.
            if(usedManipulatorTool)
                usedManipulatorTool.SetActive(false);
        }

        public void ShowTool()
        {
            if(usedManipulatorTool)
                usedManipulatorTool.SetActive(true);
            UpdateManipulatorHighlight();
        }

        /// <summary>
        /// Runs in LateUpdate, after the frame's drag has been applied. The gizmo sits at the mean
        /// position of models that have an instance. Move uses the route orientation at the mean
        /// route distance; Rotate and Scale use a single model's own rotation, or the route
        /// orientation when several are selected.
        /// </summary>
        private void UpdateManipulatorToolTransform()
        {
            IReadOnlyCollection<ARModelEditor> models = this.SelectedModels;
            if (models.Count <= 0 || models.All(x => x.Instance == null) ||
                usedManipulatorTool == null) 
                return;
            
            var modelPositions = models.Where(x => x.Instance != null).Select(x => x.Instance.transform.position).ToArray();
            var distances = models.Select(x => SceneController.GetDistance(x.Frame)).ToArray();
            
            var averagePosition = modelPositions.Aggregate((x, y) => x + y) / modelPositions.Length;
            var averageDistance = distances.Aggregate((x, y) => x + y) / distances.Length;
            usedManipulatorTool.transform.position = averagePosition;

            if (ActiveTool == Tool.Move)
            {
                var routeOrientation = SceneController.GetTrajectoryOrientation(SceneController.GetFrame(averageDistance));
                usedManipulatorTool.transform.rotation = routeOrientation;    
            }
            else if (ActiveTool < Tool.Replace)
            {
                if (models.Count == 1)
                {
                    usedManipulatorTool.transform.rotation = models.First().Instance.transform.rotation;
                }
                else
                {
                    var routeOrientation = SceneController.GetTrajectoryOrientation(SceneController.GetFrame(averageDistance));
                    usedManipulatorTool.transform.rotation = routeOrientation;
                }
            }

            var distance = Vector3.Magnitude(usedManipulatorTool.transform.position - SceneController.ARCamera.transform.position);
            // Scale grows with camera distance so the gizmo keeps roughly the same on-screen size:
            // 10 units away gives 0.5, and 40 units gives 2.
            usedManipulatorTool.transform.localScale = Vector3.one * (distance * ManipulatorScaleMultiplier);
        }
        
        /// <summary>
        /// Maps the tag of the gizmo collider under the pointer to an axis; any other tag means
        /// All, and no hit means None. The highlight is redrawn only when the axis changes. Returns
        /// whether any gizmo collider was hit.
        /// </summary>
        private bool RaycastManipulators(Vector2 relativePos)
        {
            var manipulatorHit = false;
            var selectedAxis = ManipulatorAxis.None;
            
            if (Physics.Raycast(SceneController.ARCamera.ViewportPointToRay(relativePos), out var hit, RaycastDistance, RaycastManipulatorMask))
            {
                if (hit.collider.tag.Equals(XAxisTag))
                {
                    selectedAxis = ManipulatorAxis.X;
                }
                else if (hit.collider.tag.Equals(YAxisTag))
                {
                    selectedAxis = ManipulatorAxis.Y;
                }
                else if (hit.collider.tag.Equals(ZAxisTag))
                {
                    selectedAxis = ManipulatorAxis.Z;
                }
                else
                {
                    selectedAxis = ManipulatorAxis.All;
                }

                manipulatorHit = true;
            }

            if (selectedAxis != activeAxis)
            {
                activeAxis = selectedAxis;
                UpdateManipulatorHighlight();
            }

            return manipulatorHit;
        }

        private void UpdateManipulatorHighlight()
        {
            var manipulator = usedManipulatorTool.GetComponent<ModelManipulator>();
            manipulator?.HighlightAxis(activeAxis);
        }
        
        /// <summary>
        /// Fixes activeAxis at the moment of the press, so the drag that follows knows whether it
        /// grabbed a gizmo axis.
        /// </summary>
        public void OnDown(Vector2 relativePos, MouseButton button)
        {
            if (button != MouseButton.LeftMouse)
            {
                return;
            }

            RaycastManipulators(relativePos);
        }
        
        /// <summary>
        /// In place mode, a left click places a copy of the preview, but only while its instance is
        /// active; a one-time sound preview first gets its play frame at the placement line.
        /// Otherwise a gizmo hit swallows the click, and a hit model is added with Shift, removed
        /// with Control or Command, or else becomes the only selection.
        /// </summary>
        public void OnClick(Vector2 relativePos, MouseButton button)
        {
            if (button != MouseButton.LeftMouse)
            {
                return;
            }
            
            
            if (PlaceMode && !replacementMode)
            {
                if (!previewModel.Instance.Active)
                {
                    return;
                }

                if (previewModel.HasTag("onetimesound"))
                {
                    previewModel.PlaySoundFrame = SceneController.GetFrame(SceneController.CurrentDistance + PlacementLineOffset);
                }

                CloneModel(previewModel, 0, false, false);

                analytics.SendModelAddInteractionEventAsync((float)this.Route.GetDistanceForFrame(previewModel.Frame), 
                    previewModel.Data.Name, previewModel.Data.Tags.Count > 0 
                        ? previewModel.Data.Tags[0] : "").AsyncCall();
                
                return;
            }
            
            var isManipulator = RaycastManipulators(relativePos);
            if (isManipulator)
            {
                return;
            }
            
            var (model, sound) = ModelAtPosition(relativePos);
            if (model == null)
            {
                // A click on an empty spot with a sound helper under the cursor keeps the
                // selection.
                if (!GetShiftKey() && !GetControlKey() && sound == null)
                {
                    // Unselect if ray didn't hit an object.
                    CloseSelection();
                }

                return;
            }

            if (GetShiftKey())
            {
                SelectModel(model, selectOn: true);
                return;
            }

            if (GetControlKey())
            {
                SelectModel(model, selectOn: false);
                return;
            }

            SelectModels(new[] { model.Id });
        }
        
        /// <summary>
        /// NeedsManipulationUpdate is reset every frame, and OnTargetDistanceChanged sets it again
        /// when the target distance moves. The drag delta is read and then zeroed, so the same
        /// movement is not applied on a later frame.
        /// </summary>
        private void Update()
        {
            ARInputHandler.NeedsManipulationUpdate = false;
            
            if (ARInputHandler.State == ARControllerInputHandler.ManipulationState.Hovering)
            {
                if (ARInputHandler.CursorPosition == null)
                {
                    return;
                }
                OnHover(ARInputHandler.CursorPosition.Value);                
            }
            else if (ARInputHandler.State == ARControllerInputHandler.ManipulationState.Dragging)
            {
                if (ARInputHandler.CursorPosition == null || ARInputHandler.CursorDelta == null || ARInputHandler.MouseButton == null)
                {
                    return;
                }

                var cursorDelta = ARInputHandler.CursorDelta.Value;
                ARInputHandler.CursorDelta = Vector2.zero;
                OnDrag(ARInputHandler.CursorPosition.Value, cursorDelta, ARInputHandler.MouseButton.Value);
            }
        }

        /// <summary>
        /// In place mode, the preview follows the environment under the cursor, with the hit
        /// converted to a route frame, lateral distance and height. Outside place mode, the method
        /// tracks the gizmo axis and the model or sound helper under the cursor, which OnDrag
        /// relies on, and sets the outline and cursor.
        /// </summary>
        public void OnHover(Vector2 relativePos)
        {
            if (PlaceMode && !replacementMode)
            {
                var showCursor = false;
                if (Physics.Raycast(SceneController.ARCamera.ViewportPointToRay(relativePos), out RaycastHit hit, RaycastDistance, RaycastEnvironmentMask))
                {
                    var hitPoint = hit.point;
                    
                    var (frame, distance, height) = SceneController.GetRoutePosition(hitPoint);
                    previewModel.Frame = frame;
                    previewModel.PositionOffset = new Vector3(distance, height);
                    SceneController.UpdateModel(previewModel);
                    
                    showCursor = previewModel.Instance && previewModel.Instance.Active;
                    if (previewModel.HasTag("sticker"))
                    {
                        if (previewModel.Instance)
                        {    
                            var normal = GetMultiSampledPosition(relativePos, hit, previewModel);
                            SnapModelPerpendicular(previewModel, normal.direction, normal.origin);
                            // Lifts the sticker 0.03 along its own up so that it sits just above
                            // the surface.
                            previewModel.Instance.transform.position += previewModel.Instance.transform.up * StickerDefaultGroundOffset;
                            SceneController.UpdateModelOffset(previewModel);
                        }
                    }
                    else
                    {
                        SnapModelOnGround(previewModel);
                        var sideOffset = SceneController.GetTrajectoryOffset(frame);
                        // Flips once each time the cursor crosses the trajectory offset. With
                        // offset 0, moving from 1.5 to -0.5 makes (distance <= 0) true, unlike the
                        // stored false, so the preview flips and the flag becomes true; further
                        // moves on that side do nothing.
                        if (previewModel.Data.AutoSideFlip && (distance <= sideOffset) != previewModelSideFlipped)
                        {
                            previewModelSideFlipped = !previewModelSideFlipped;
                            FlipModel(previewModel);
                        }
                    }
                }
                PointerManipulation?.Invoke(showCursor ? CursorStyle.ECursorModelAdd : CursorStyle.ECursorModelAddHidden);

                return;
            }

            var isManipulator = false;
            if (usedManipulatorTool != null)
            {
                isManipulator = RaycastManipulators(relativePos);    
            }
            
            
            var (model, sound) = ModelAtPosition(relativePos);
            
            hoverModel = model;
            hoverSoundHelper = sound;
            if (sound != null)
            {
                ObjectOutlineController.SetHover(sound);
                // A sound helper under the cursor takes priority over a model for outline and
                // cursor.
                PointerManipulation?.Invoke(CursorStyle.Link);
            }
            else
            {
                ObjectOutlineController.SetHover(model);
                PointerManipulation?.Invoke(isManipulator || model != null ? CursorStyle.ECursorHand : CursorStyle.ECursorArrow);    
            }
        }

        /// <summary>
        /// Adds one sample's normal to the running sum and counts it; a miss leaves both unchanged.
        /// </summary>
        private void SampleRay(Vector2 screenPos, ref Vector3 normal, ref int rayCount)
        {
            if (Physics.Raycast(SceneController.ARCamera.ViewportPointToRay(screenPos), out RaycastHit hit, RaycastDistance, RaycastEnvironmentMask))
            {
                normal = normal + BaryCentricNormal(hit);
                ++rayCount;
            }
        }

        /// <summary>
        /// Gives a smooth normal by weighting the hit triangle's three vertex normals by the hit's
        /// barycentric coordinates, for example 0.5, 0.25 and 0.25, then normalizing and turning
        /// the result into world space. Hits on non-mesh colliders, or on a mesh collider without a
        /// shared mesh, use the hit's own normal.
        /// </summary>
        private Vector3 BaryCentricNormal(RaycastHit hit)
        {
            if (hit.collider is not MeshCollider meshCollider || meshCollider.sharedMesh == null)
                return hit.normal;

            var mesh = meshCollider.sharedMesh;
            var normals = mesh.normals;
            var triangles = mesh.triangles;

            var n0 = normals[triangles[hit.triangleIndex * 3 + 0]];
            var n1 = normals[triangles[hit.triangleIndex * 3 + 1]];
            var n2 = normals[triangles[hit.triangleIndex * 3 + 2]];

            var baryCentricCoordinate = hit.barycentricCoordinate;

            var interpolatedNormal = n0 * baryCentricCoordinate.x + n1 * baryCentricCoordinate.y + n2 * baryCentricCoordinate.z;
            interpolatedNormal = interpolatedNormal.normalized;

            return hit.collider.transform.TransformDirection(interpolatedNormal);
        }
       

        /// <summary>
        /// Sample spacing in viewport units shrinks as the hit gets farther away: stacking length 1
        /// at 10 units gives 1*0.05/10 = 0.005. Four extra rays go to the diagonal corners around
        /// the cursor, and the ray's origin is the original hit point.
        /// </summary>
        private Ray GetMultiSampledPosition(Vector2 relativePos, RaycastHit originalHit, ARModelEditor model)
        {
            var modelLength = model.Data.StackingLength * ManipulatorScaleMultiplier / originalHit.distance;
            var ray = new Ray();
            ray.origin = originalHit.point;

            var rayCount = 1;
            var normal = BaryCentricNormal(originalHit);
            
            
            SampleRay(relativePos + Vector2.one * modelLength, ref normal, ref rayCount);
            SampleRay(relativePos - Vector2.one * modelLength, ref normal, ref rayCount);
            SampleRay(relativePos + new Vector2(1, -1) * modelLength, ref normal, ref rayCount);
            SampleRay(relativePos + new Vector2(-1, 1) * modelLength, ref normal, ref rayCount);
            
            ray.direction = originalHit.normal / rayCount;
            
            return ray;
        }

        /// <summary>
        /// In place mode, a left drag adjusts the preview instead of the selection. Stickers move
        /// along their up axis by the larger of the two delta components, reversed when up.z is
        /// above 0.5; other assets spin about world up.
        /// </summary>
        public void OnDrag(Vector2 relativePos, Vector2 relativeDelta, MouseButton button)
        {
            if (PlaceMode && !replacementMode && button == MouseButton.LeftMouse)
            {
                if (previewModel.HasTag("sticker"))
                {
                    if (previewModel.Instance == null)
                    {
                        return ;
                    }

                    var delta = Mathf.Abs(relativeDelta.x) > Mathf.Abs(relativeDelta.y) ? relativeDelta.x : relativeDelta.y;
                    
                    if (delta == 0)
                    {
                        return;
                    }

                    if (previewModel.Instance.transform.up.z > 0.5F)
                    {
                        delta = delta * -1;
                    }

                    previewModel.Instance.transform.position += previewModel.Instance.transform.up * delta;
                    return;
                }
                else
                {
                    var yAxis = Vector3.up;
                    // Example: dragging 0.05 viewport widths to the right turns the preview by -36
                    // degrees.
                    var yRotate = relativeDelta.x * -FreeRotationScreenspaceSensitivity;
                    var rotation = Quaternion.Euler(yAxis * yRotate);
                    previewModel.RotationOffset = rotation * previewModel.RotationOffset;    
                }

                PointerManipulation?.Invoke(CursorStyle.Default);
                return;
            }

            // Dragging a sound helper moves its frame nearer to or farther from the camera instead
            // of manipulating models.
            if (selectedSoundHelper == null && hoverSoundHelper != null)
            {
                selectedSoundHelper = hoverSoundHelper;
                ObjectOutlineController.SetSelection(new [] { selectedSoundHelper });
            }
            if (selectedSoundHelper != null)
            {
                var backup = selectedSoundHelper.Sound.Backup();

                const float rate = 5f;
                var delta = relativeDelta.y * rate;
                // Maps vertical drag to a factor that is symmetric in both directions: delta 0.1
                // becomes 0.5 and a factor of 1.5, while delta -0.1 gives 1/1.5, about 0.67. A
                // helper 20 units ahead of the camera moves to 30 or to about 13.3.
                var scaleMult = delta >= 0 ? 1 + delta : 1 / (1 - delta);
                var cameraDistance = SceneController.CurrentDistance;
                var frame = selectedSoundHelper.Frame;
                var frameDistance = SceneController.GetDistance(frame);
                var deltaDistance = frameDistance - cameraDistance;
                selectedSoundHelper.Frame = SceneController.GetFrame(cameraDistance + deltaDistance * scaleMult);
                
                var historyStep = new HistoryModifyStep(backup, selectedSoundHelper.Sound);
                History.Record(historyStep);

                return;
            }
            
            PointerManipulation?.Invoke(selectedModels.Count > 0 ? CursorStyle.ECursorHand : CursorStyle.ECursorArrow);
            if (selectedModels.Count <= 0)
            {
                return;
            }
            
            var models = this.SelectedModels.ToList();
            
            var ray = SceneController.ARCamera.ViewportPointToRay(relativePos);
            var rayBefore = SceneController.ARCamera.ViewportPointToRay(relativePos - relativeDelta);

            if (models.Count == 1)
            {
                var model = models.First();
                
                // A single model supplies its own position, route distance and trajectory
                // orientation as the manipulation context.
                var ctx = new ARModelManipulationHelper.Context
                {
                    Camera = SceneController.ARCamera,
                    CameraRouteDistance = SceneController.CurrentDistance,
                    Position = model.Instance.transform.position,
                    Distance = SceneController.GetDistance(model.Frame),
                    TrajectoryOrientation = SceneController.GetTrajectoryOrientation(model.Frame),
                    RayBefore = rayBefore,
                    RayAfter = ray,
                    RelativeDelta = relativeDelta,
                    DistanceToFrame = SceneController.GetFrame,
                    FrameToDistance = SceneController.GetDistance,
                    RelativeRoutePosition = (v) => SceneController.GetRoutePosition(v),
                    SnapToTerrain = model => { SnapModelOnGround(model); }
                };

                HistoryStep<ARModelsController> step = null;
                // A grabbed gizmo axis with the left button takes priority. Free manipulation
                // needs the drag to be over the hovered model, with the left and right buttons
                // choosing between the two move or rotate modes; free move passes transformZ false
                // while Control is held.
                if (activeAxis != ManipulatorAxis.None && button == MouseButton.LeftMouse)
                {
                    step = ActiveTool switch
                    {
                        Tool.Move => manipulator.SingleModelManipulatorMove(activeAxis, model, ctx),
                        Tool.Rotate => manipulator.SingleModelManipulatorRotate(activeAxis, model, ctx),
                        Tool.Scale => manipulator.SingleModelManipulatorScale(activeAxis, model, ctx),
                        _ => null
                    };
                }
                else if (hoverModel != null && hoverModel.Id == model.Id)
                {
                    if (ActiveTool == Tool.Move)
                    {
                        if (button == MouseButton.LeftMouse)
                        {
                            var transformZ = !GetControlKey();
                            step = manipulator.SingleModelFreeMoveXY(model, ctx, transformZ);
                        }
                        else if (button == MouseButton.RightMouse)
                        {
                            step = manipulator.SingleModelFreeMoveZ(model, ctx);
                        }
                    }
                    else if (ActiveTool == Tool.Rotate)
                    {
                        if (button == MouseButton.LeftMouse)
                        {
                            step = manipulator.SingleModelFreeRotateY(model, ctx);
                        }
                        else if (button == MouseButton.RightMouse)
                        {
                            step = manipulator.SingleModelFreeRotateX(model, ctx);
                        }
                    }
                    else if (ActiveTool == Tool.Scale)
                    {
                        step = manipulator.SingleModelFreeScale(model, ctx);
                    }
                }
                
                if (step == null)
                {
                    return;
                }

                History.Record(step);
                ModelsChanged?.Invoke();

                return;
            }

            // Several models share one context centred on the mean instance position and the mean
            // route distance; the helper returns one modify step per model.
            var pos = models.Select(x => x.Instance)
                .Where(x => x != null)
                .Select(x => x.transform).ToArray();
            
            var frames = models.Select(x => SceneController.GetDistance(x.Frame)).ToArray();
            
            
            var position = pos.Select(x => x.position).Aggregate((x, y) => x + y) / pos.Length;
            var distance = frames.Aggregate((x, y) => x + y) / frames.Length;

            var ctxMultiSelect = new ARModelManipulationHelper.Context
            {
                Camera = SceneController.ARCamera,
                CameraRouteDistance = SceneController.CurrentDistance,
                Position = position,
                Distance = distance,
                TrajectoryOrientation = SceneController.GetTrajectoryOrientation(SceneController.GetFrame(distance)),
                RayBefore = rayBefore,
                RayAfter = ray,
                RelativeDelta = relativeDelta,
                DistanceToFrame = SceneController.GetFrame,
                FrameToDistance = SceneController.GetDistance,
                RelativeRoutePosition = (v) => SceneController.GetRoutePosition(v),
                SnapToTerrain = model => { SnapModelOnGround(model); }
            };

            HistoryModifyStep[] steps = null;
            if (activeAxis != ManipulatorAxis.None && button == MouseButton.LeftMouse)
            {
                steps = ActiveTool switch
                {
                    Tool.Move => manipulator.MultiModelManipulatorMove(activeAxis, models, ctxMultiSelect),
                    Tool.Rotate => manipulator.MultiModelManipulatorRotate(activeAxis, models, ctxMultiSelect),
                    Tool.Scale => manipulator.MultiModelManipulatorScale(activeAxis, models, ctxMultiSelect),
                    _ => null
                };
            }
            else if (hoverModel != null && selectedModels.Contains(hoverModel.Id))
            {
                if (ActiveTool == Tool.Move)
                {
                    if (button == MouseButton.LeftMouse)
                    {
                        var transformZ = !GetControlKey();
                        steps = manipulator.MultiModelFreeMoveXY(models, ctxMultiSelect, transformZ);
                    }
                    else if (button == MouseButton.RightMouse)
                    {
                        steps = manipulator.MultiModelFreeMoveZ(models, ctxMultiSelect);
                    }
                }
                else if (ActiveTool == Tool.Rotate)
                {
                    if (button == MouseButton.LeftMouse)
                    {
                        steps = manipulator.MultiModelFreeRotateY(models, ctxMultiSelect);
                    }
                    else if (button == MouseButton.RightMouse)
                    {
                        steps = manipulator.MultiModelFreeRotateX(models, ctxMultiSelect);
                    }
                }
                else if (ActiveTool == Tool.Scale)
                {
                    steps = manipulator.MultiModelFreeScale(models, ctxMultiSelect);
                }
            }

            if (steps == null)
            {
                return;
            }

            History.Record(new HistoryMultiModifyStep(steps));
            ModelsChanged?.Invoke();
        }

        /// <summary>
        /// Only left-button drag ends count. In place mode the end of a drag places the preview
        /// just as a click does, and the end of a sound helper drag selects that helper's sound
        /// model. The last history step is then sealed.
        /// </summary>
        public void OnDragEnd(MouseButton button)
        {
            if (button != MouseButton.LeftMouse)
            {
                return;
            }

            if (PlaceMode && !replacementMode)
            {
                if (previewModel.HasTag("sticker"))
                {
                    SceneController.UpdateModelOffset(previewModel);
                }
                
                if (previewModel.IsOneTimeSound)
                {
                    previewModel.PlaySoundFrame = SceneController.GetFrame(SceneController.CurrentDistance + PlacementLineOffset);
                }

                CloneModel(previewModel, 0, false, false);

                analytics
                    .SendModelAddInteractionEventAsync((float)this.Route.GetDistanceForFrame(previewModel.Frame), 
                        previewModel.Data.Name, previewModel.Data.Tags.Count > 0 ? previewModel.Data.Tags[0] : "")
                    .AsyncCall();
            }

            if (selectedSoundHelper != null)
            {
                SelectModels(new []{selectedSoundHelper.Sound.Id});
                selectedSoundHelper = null;
            }
            History.SealLastStep();
            ModelDragEnded?.Invoke();
        }
        
        public void LateUpdate()
        {
            UpdateManipulatorToolTransform();
        }
        
        
        /// <summary>
        /// Picking first checks the hit collider's parent for a sound helper, then the collider
        /// itself for a model. A model rejected by the validator counts as no hit, and a script
        /// whose id has no model is logged and returned as null.
        /// </summary>
        private (ARModelEditor model, ARPlaySoundHelper sound) ModelAtPosition(Vector2 relativePos)
        {
            if (Physics.Raycast(SceneController.ARCamera.ViewportPointToRay(relativePos), out RaycastHit hit, RaycastDistance, RaycastModelMask))
            {
                if (hit.collider.transform.parent != null &&
                    hit.collider.transform.parent.gameObject.TryGetComponent(out ARObjectScript script))
                {
                    var sound = SceneController.GetHelper(script.ObjectId) as ARPlaySoundHelper;
                    if (sound != null)
                    {
                        return (null, sound);
                    }
                }
                
                if (hit.collider.gameObject.TryGetComponent(out ARObjectScript script2))
                {
                    var model = SceneController.GetModel(script2.ObjectId);
                    if (!selectionValidator.Invoke(model))
                    {
                        return (null, null);
                    }

                    
                    if (model == null)
                    {
                        Log.Warn($"Managed to raycast upon model instance (\"{script2.name}\") that doesn't have its container!");
                    }
                    
                    return (model, null);
                }
            }
            
            return (null, null);
        }

        /// <summary>
        /// Navigates from the placement line. The next model is the first whose frame lies more
        /// than 0.1 past the line, wrapping to the earliest model. Example: models at frames 10, 50
        /// and 90 with the line at 50 give 90, and with the line at 95 the search wraps to 10.
        /// Returns null only when the scene has no models.
        /// </summary>
        public ARModelEditor GetNextModel()
        {
            float relevantFrame = SceneController.GetFrame(SceneController.CurrentDistance + PlacementLineOffset) + .1f;
            IOrderedEnumerable<ARModelEditor> models = SceneController.GetModels().OrderBy(x => x.Frame);
            var model = models.FirstOrDefault(x => x.Frame > relevantFrame);
            model ??= models.FirstOrDefault();
            return model;
        }

        /// <summary>
        /// Mirror of GetNextModel: it looks more than 0.1 before the line and wraps to the last
        /// model.
        /// </summary>
        public ARModelEditor GetPreviousModel()
        {
            float relevantFrame = SceneController.GetFrame(SceneController.CurrentDistance + PlacementLineOffset) - .1f;
            IOrderedEnumerable<ARModelEditor> models = SceneController.GetModels().OrderBy(x => x.Frame);
            var model = models.LastOrDefault(x => x.Frame < relevantFrame);
            model ??= models.LastOrDefault();
            return model;
        }

        public bool CanUndo()
        {
            return History.CanUndo;
        }

        public bool CanRedo()
        {
            return History.CanRedo;
        }

        public void Undo()
        {
            History.Undo();
        }

        public void Redo()
        {
            History.Redo();
        }

        /// <summary>
        /// Unsubscribing first leaves a single subscription after repeated Init calls, since
        /// removing a handler that is not attached does nothing.
        /// </summary>
        private void RegisterCallbacks()
        {
            UnregisterCallbacks();
            this.positioningController.TargetDistanceChanged += OnTargetDistanceChanged;
        }

        private void UnregisterCallbacks()
        {
            this.positioningController.TargetDistanceChanged -= OnTargetDistanceChanged;
        }
        
        private void OnTargetDistanceChanged(float f, bool b)
        {
            ARInputHandler.NeedsManipulationUpdate = true;
        }

        /// <summary>
        /// Unity calls OnDisable when the component is disabled; dropping the callback stops
        /// distance changes from reaching a disabled controller.
        /// </summary>
        public void OnDisable()
        {
            UnregisterCallbacks();
        }
        
        /// <summary>
        /// The Apple keys count as Control, so Command works on macOS.
        /// </summary>
        private static bool GetControlKey()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftApple) || Input.GetKey(KeyCode.RightApple);
        }

        private static bool GetShiftKey()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        public void OnDoubleClick(Vector2 relativePos, MouseButton button)
        {
        }
    }
}
