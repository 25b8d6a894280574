/*
 * Edit screen for route segments (climb, sprint and roll). It keeps a full-screen loader up while
 * its controller reloads the project. When loading finishes, it adds a toolbox box for each
 * segment type. The climb box is always created, but only shown while a climb is feasible. Sprint
 * and roll boxes are added only if feasible at that moment. Each box drives the timeline's
 * candidate-picking mode, and timeline choices flow back into the boxes. Keyboard shortcuts map to
 * playback, jumping by distance, undo/redo and cancelling a climb pick. The keyframe hooks
 * inherited from the base screen do nothing here.
 */
using System;
using Sydenor.Backend.Segments;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Summary.Widgets;
using Sydenor.UI.Shortcuts;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary {
    public class SegmentsScreen : EditRouteScreenBase {
        private SegmentsScreenController controller;
        public VisualTreeAsset ClimbTopBoxAsset;
        public VisualTreeAsset RollTopBoxAsset;
        public VisualTreeAsset SprintTopBoxAsset;
        private VisualElement toolbox;
        private ClimbToolBoxSegment climbToolBox;
  
        protected override void Initialize() {
            base.Initialize();
            // Stores one controller in both the base field and the typed field, so base logic and
            // this screen share the same instance.
            baseController = controller = new SegmentsScreenController(this);
        }

        protected override void LoadViews() {
            base.LoadViews();

            toolbox = root.Q("ToolBox");
            // Each matched container gets a plus button that toggles its "expanded" class; only
            // containers already in the tree when this runs get the handler.
            toolbox.Query(className: "segmentContainer").ForEach(cont =>
            {
                cont.Q<Button>(className: "plusButton").clicked += () =>
                {
                    cont.ToggleClass("expanded");
                };
            });

            // The loader stays until the controller's InitScreen calls HideFullScreenLoading.
            ShowFullScreenLoading();

            controller.OnScreenReloaded(UpdateProgress);
        }

        public override void OnLoadingFinished() {
            base.OnLoadingFinished();

            var segmentsController = controller.ProjectController.SegmentsController;
            // The climb box is always built and kept, so its visibility can be recomputed later
            // when the segments controller reports changed climb widget areas.
            climbToolBox = (ClimbToolBoxSegment) InitToolBoxSegment(SegmentType.Climb);
            UpdateClimbToolBoxVisibility();
            
            // Sprint and roll feasibility is checked only here; if not feasible, no box is created
            // and none is added later by this class.
            if (segmentsController.IsFeasibleForRoute(SegmentType.Sprint)) {
                InitToolBoxSegment(SegmentType.Sprint);
            }
            
            if (segmentsController.IsFeasibleForRoute(SegmentType.Roll)) {
                InitToolBoxSegment(SegmentType.Roll);
            }
        }

        /// <summary>
        /// Shows the climb box only while the current route can hold a climb.
        /// </summary>
        public void UpdateClimbToolBoxVisibility() {
            climbToolBox.SetDisplay(
                controller.ProjectController.SegmentsController.IsFeasibleForRoute(SegmentType.Climb)
            );
        }
        
        public override ScreenStep CurrentStep => ScreenStep.Segments;
        
        /// <summary>
        /// UpdateToolbox is empty on this screen, so only the timeline tooltips are refreshed.
        /// </summary>
        public override void UpdateKeyframes() {
            UIScreen.TooltipCreation(timelineView);

            UpdateToolbox();
        }

        public void UpdateTimelineSegments() {
            timelineSegments.ShowClimbingWidgets(true);
            timelineSegments.ShowHeightProfile(true);
        }

        protected override void UpdateToolbox() {
        }
        
        protected override void JumpToPreviousKeyframe() {
        }
        
        protected override void JumpToNextKeyframe() {
        }
        
        protected override void ToggleKeyframe() {
            
        }
        
        /// <summary>
        /// Builds a box and adds its template to the toolbox. A box that asks for a candidate turns
        /// on the timeline's candidate mode for its own type, and a cancel turns it off. Every
        /// created box subscribes to CandidateChosen, so each chosen candidate is passed to all of
        /// them.
        /// </summary>
        private ToolBoxSegment InitToolBoxSegment(SegmentType type) {
            var box = ToolBoxSegment.CreateSegment(
                CreateSegmentTopBox(type), 
                controller.ProjectController.SegmentsController,
                type,
                controller.History
            );
            
            box.NeedToSelectFromCandidates += () => OnNeedChooseCandidate(box);
            box.CancelCandidateSelection += OnCancelCandidateSelection;
            timelineSegments.CandidateChosen += box.SetSegmentData;
            
            return box;
        }

        private void OnNeedChooseCandidate(ToolBoxSegment segment) {
            timelineSegments.ToggleCandidateMode(true, segment.Type);
        }
        
        private void OnCancelCandidateSelection(SegmentType type) {
            timelineSegments.ToggleCandidateMode(false, type);
        }

        private TemplateContainer CreateSegmentTopBox(SegmentType type) {
            // Any value other than the three handled types throws.
            TemplateContainer result = type switch {
                SegmentType.Climb => ClimbTopBoxAsset.Instantiate(),
                SegmentType.Roll => RollTopBoxAsset.Instantiate(),
                SegmentType.Sprint => SprintTopBoxAsset.Instantiate(),
                _ => throw new ArgumentOutOfRangeException()
            };

            // Boxes appear in creation order: climb, then sprint and roll when feasible.
            toolbox.Add(result);
            
            return result;
        }

        /// <summary>
        /// Only the climb box is told to stop picking; it is null until loading has finished.
        /// </summary>
        private void CancelPickingMode() {
            if (climbToolBox != null) {
                climbToolBox.CancelPickingCandidate();
            }
        }
        
        protected override void GlobalKeyHandling() {
            base.GlobalKeyHandling();
            
            var shortcutController = ShortcutController.Instance;
            
            shortcutController.CheckInput(ShortcutActionType.VideoPlayToggle, () => {
                controller.ScenePositionController.TogglePlay();
            });
            
            // The precise variant steps by 1 instead of 10; backward uses the same sizes negated.
            shortcutController.CheckInput(ShortcutActionType.VideoForward, (bool precise) => {
                controller.ScenePositionController.JumpDistance(precise ? 1 : 10);
            });
            
            shortcutController.CheckInput(ShortcutActionType.VideoBackward, (bool precise) => {
                controller.ScenePositionController.JumpDistance(precise ? -1 : -10);
            });
            
            // Undo and redo go through the controller to its History.
            shortcutController.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo);
            shortcutController.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo);
            shortcutController.CheckInput(ShortcutActionType.SegmentsCancelPick, CancelPickingMode);
        }
    }
}
