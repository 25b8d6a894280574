/*
 * Backs the start/finish step: it converts distances to scene frames, applies start or finish
 * frame changes to the scene controller, records each change in an undo history and asks the
 * screen to redraw its timeline. SetRouteLength reuses SetFinishDistance by adding the length to
 * the current start distance. InitScreen creates the history, so it must run before any set, undo
 * or redo call; it also chooses which scene helpers are visible and pushes video, distance, speed
 * and timeline state to the screen before hiding the loading overlay. History events keep the
 * screen's undo/redo controls and timeline in sync, and playback events are forwarded to the
 * screen while registered.
 */
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Controller;
using Sydenor.UI.Screens.Common;

namespace Sydenor.UI.Screens.StartFinish
{
    public class StartFinishScreenController : EditRouteScreenControllerBase
    {
        private readonly StartFinishScreen screen;
        /// <summary>
        /// Null until InitHistory runs from InitScreen; SetStartDistance, SetFinishDistance, Undo
        /// and Redo all dereference it.
        /// </summary>
        private History<ARSceneControllerEditor> history;

        public StartFinishScreenController(StartFinishScreen screen) : base(screen)
        {
            this.screen = screen;
        }

        #region Callbacks
        /// <summary>
        /// Distances map to frames first, so any two distances that fall on the same frame give the
        /// same answer.
        /// </summary>
        public bool CanSetStart(float distance) => SceneController.CanSetStartFrame(SceneController.GetFrame(distance));

        public bool CanSetFinish(float distance) => SceneController.CanSetFinishFrame(SceneController.GetFrame(distance));

        public void SetStartDistance(float distance)
        {
            var frame = SceneController.GetFrame(distance);

            var oldFrame = SceneController.StartFrame;

            // Comparing frames rather than distances means a change that lands on the current
            // frame records no history entry and triggers no redraw.
            if (oldFrame == frame)
                return;

            SceneController.SetStartFrame(frame);
            screen.UpdateCurrentDistanceLabel();
            screen.UpdateTimelinePoints();

            // Recorded after the scene is changed, storing both old and new frames so an undo can
            // restore the previous start.
            history.Record(new HistoryChangeRouteStart(oldFrame, frame));
        }

        public void SetFinishDistance(float distance)
        {
            var frame = SceneController.GetFrame(distance);

            var oldFrame = SceneController.FinishFrame;

            // Same frame check as for the start: an unchanged finish frame is neither applied nor
            // recorded.
            if (oldFrame == frame)
                return;

            SceneController.SetFinishFrame(frame);
            screen.UpdateTimelinePoints();

            history.Record(new HistoryChangeRouteFinish(oldFrame, frame));
        }

        public void SetRouteLength(float length)
        {
            // The finish stays absolute: start 50 with length 300 gives finish distance 350, which
            // SetFinishDistance then converts to a frame.
            SetFinishDistance(StartDistance + length);
        }

        public void JumpToStart()
        {
            ProjectController.SplitsController.JumpToStart();
        }

        public void JumpToFinish()
        {
            ProjectController.SplitsController.JumpToFinish();
        }

        public override void Undo()
        {
            history.Undo();
        }

        public override void Redo()
        {
            history.Redo();
        }

        #endregion
        #region Initialization

        protected override void InitScreen()
        {
            base.InitScreen();
            UpdateDisplayOptions();
            // History is built here, after base initialization, around the scene controller it
            // acts on.
            InitHistory();

            screen.SetVideo(SceneController.TargetTexture);
            screen.SetRouteDistance(SceneController.TotalDistance);
            screen.UpdatePlaybackSpeed(ScenePositionController.PlaybackSpeed, ScenePositionController.RelativePlaybackSpeed);
            screen.CurrentDistanceChanged(ScenePositionController.TargetDistance, ScenePositionController.IsPlaying);
            screen.UpdateTimelinePoints();
            screen.HideFullScreenLoading();
        }

        private void InitHistory()
        {
            history = new History<ARSceneControllerEditor>(SceneController, Analytics);
            screen.UpdateHistoryControl(history.CanUndo, history.CanRedo);
            // A history step changes the scene under the screen, so the timeline points are
            // redrawn as well as the undo/redo buttons; HistoryChanged only refreshes the buttons.
            history.OnStepAction += () =>
            {
                screen.UpdateTimelinePoints();
                screen.UpdateHistoryControl(history.CanUndo, history.CanRedo);
            };
            history.HistoryChanged += () => { screen.UpdateHistoryControl(history.CanUndo, history.CanRedo); };
        }

        public override void UpdateDisplayOptions()
        {
            base.UpdateDisplayOptions();

            //Visual helpers
            SceneController.SetDistanceVisibilityHelperActive(false);
            SceneController.SetEditDistanceHelperActive(false);

            //3D helpers
            SceneController.SetWidthHelpersActive(false);

            //Background model helpers
            SceneController.SetLightHelpersActive(false);

            //3D models
            SceneController.SetLaneRidersHelperActive(false);
            // Only split helpers, the rider helper and part of the trajectory visualization are
            // switched on; the other helpers, sounds and mask models are switched off.
            SceneController.SetSplitHelpersActive(true);
            SceneController.SetTrajectoryVisualizationActive(false, false, true, true);

            //Content
            SceneController.SetRiderHelperActive(true);

            //Other components
            SceneController.SetSoundsActive(false);
            SceneController.ShowMaskModels = false;
        }

        protected override void RegisterCallbacks()
        {
            base.RegisterCallbacks();
            // Video events
            ScenePositionController.PlayStateChanged += screen.PlayModeUpdate;
            ScenePositionController.TargetDistanceChanged += screen.CurrentDistanceChanged;
            ScenePositionController.PlaybackSpeedChanged += OnPlaybackSpeedChanged;
        }

        protected override void UnregisterCallbacks()
        {
            base.UnregisterCallbacks();
            // Video events
            if (ScenePositionController != null)
            {
                ScenePositionController.PlayStateChanged -= screen.PlayModeUpdate;
                ScenePositionController.TargetDistanceChanged -= screen.CurrentDistanceChanged;
                ScenePositionController.PlaybackSpeedChanged -= OnPlaybackSpeedChanged;
            }
        }

        private void OnPlaybackSpeedChanged(float speed)
        {
            // Only the speed is forwarded here, while InitScreen also passes the relative playback
            // speed.
            screen.UpdatePlaybackSpeed(speed);
        }

        #endregion
    }
}
