/*
 * Controller for the segments screen. It sets up undo/redo history over the route's segments
 * controller. It also prepares the scene for segment editing by turning helper visuals and sounds
 * off, then pushes video, distance and playback state into the screen. On init and on reload it
 * recomputes the height profile and climbs before the screen redraws timeline segments.
 * Subscriptions on the scene position and segments controllers are registered and removed in
 * matching pairs, each forwarding playback, distance and climb-area changes to the screen.
 */
using System;
using JetBrains.Annotations;
using Sydenor.Backend.AR;
using Sydenor.Backend.Segments;
using Sydenor.UI.Screens.Common;
using Sydenor.Utils;

namespace Sydenor.UI.Screens.Summary {
    public class SegmentsScreenController : EditRouteScreenControllerBase {
        private readonly SegmentsScreen screen;
        public History<ARSegmentsController> History { get; private set; }
        
        /// <summary>
        /// Null whenever ProjectController is null.
        /// </summary>
        private ARSegmentsController SegmentsController => ProjectController?.SegmentsController;

        public override void Undo() {
            History.Undo();
        }

        public override void Redo() {
            History.Redo();
        }

        public SegmentsScreenController([NotNull] SegmentsScreen screen) : base(screen) {
            this.screen = screen;
        }

        protected override void InitScreen() {
            base.InitScreen();
            // History is created before the screen draws anything, so the undo/redo controls start
            // in the correct state.
            InitHistory();
            
            UpdateDisplayOptions();
            // Height profile and climbs are recomputed before UpdateTimelineSegments turns on the
            // height profile and climbing widgets.
            SegmentsController.UpdateHeightProfile();
            SegmentsController.UpdateClimbs();
            screen.SetVideo(SceneController.TargetTexture);
            screen.SetRouteDistance(SceneController.TotalDistance);
            screen.UpdatePlaybackSpeed(ScenePositionController.PlaybackSpeed, ScenePositionController.RelativePlaybackSpeed);
            screen.CurrentDistanceChanged(ScenePositionController.TargetDistance, ScenePositionController.IsPlaying);
            screen.UpdateTimelinePoints();
            screen.UpdateTimelineSegments();
            // Hiding the loader last ends the loading state that SegmentsScreen.LoadViews started.
            screen.HideFullScreenLoading();
        }

        private void InitHistory() {
            // A new History is built on each InitScreen and is bound to the segments controller
            // current at that time.
            History = new History<ARSegmentsController>(SegmentsController, Analytics);
                
            screen.UpdateHistoryControl(History.CanUndo, History.CanRedo);
                
            // Both step actions and history changes refresh the undo/redo controls from CanUndo
            // and CanRedo.
            History.OnStepAction += () => {
                    screen.UpdateHistoryControl(History.CanUndo, History.CanRedo);
                };

            History.HistoryChanged += () => {
                    screen.UpdateHistoryControl(History.CanUndo, History.CanRedo);
                };
        }

        public override void OnScreenReloaded(Action<float> progressCallback) {
            base.OnScreenReloaded(progressCallback);

            // Reload recomputes segment data only when a segments controller exists.
            if (SegmentsController != null) {
                SegmentsController.UpdateHeightProfile();
                SegmentsController.UpdateClimbs();
                screen.UpdateTimelineSegments();
            }
        }

        /// <summary>
        /// Disables editing helpers and sounds that belong to other steps, so only the trajectory
        /// visualization settings below stay active.
        /// </summary>
        public override void UpdateDisplayOptions() {
            base.UpdateDisplayOptions();
            SceneController.SetLightHelpersActive(false);
            SceneController.SetLaneRidersHelperActive(false);
            SceneController.SetDistanceVisibilityHelperActive(false);
            SceneController.SetEditDistanceHelperActive(false);
            SceneController.SetWidthHelpersActive(false);
            SceneController.SetTrajectoryVisualizationActive(
                false, false, true, true, 0.1f
            );
            SceneController.SetSoundsActive(false);
        }

        protected override void RegisterCallbacks() {
            base.RegisterCallbacks();
            
            ScenePositionController.PlayStateChanged += screen.PlayModeUpdate;
            ScenePositionController.TargetDistanceChanged += screen.CurrentDistanceChanged;
            ScenePositionController.PlaybackSpeedChanged += PlaybackSpeedChanged;
            
            if (SegmentsController != null) {
                // Climb-area updates re-evaluate whether the climb toolbox is shown.
                SegmentsController.ClimbWidgetAreasUpdated += screen.UpdateClimbToolBoxVisibility;
            }
        }

        protected override void UnregisterCallbacks() {
            base.UnregisterCallbacks();

            // Scene position handlers are removed only if that controller still exists, mirroring
            // RegisterCallbacks.
            if (ScenePositionController != null) {
                ScenePositionController.PlayStateChanged -= screen.PlayModeUpdate;
                ScenePositionController.TargetDistanceChanged -= screen.CurrentDistanceChanged;
                ScenePositionController.PlaybackSpeedChanged -= PlaybackSpeedChanged;
            }
            
            if (SegmentsController != null) {
                SegmentsController.ClimbWidgetAreasUpdated -= screen.UpdateClimbToolBoxVisibility;
            }
        }

        private void PlaybackSpeedChanged(float speed) {
            // Passes null for the relative speed, unlike InitScreen, which passes
            // RelativePlaybackSpeed.
            screen.UpdatePlaybackSpeed(speed, null);
        }
    }
}
