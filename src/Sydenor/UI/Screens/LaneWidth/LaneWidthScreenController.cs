/*
 * Controller for the lane-width editing screen. It joins the shared route-editing base to the AR
 * lane-width tool and to the traffic-direction setting saved in the project summary. InitScreen
 * pushes the current scene, playback and undo/redo state into the screen once. After that, the
 * handlers attached in RegisterCallbacks keep the view in step with playback and with edits.
 * UnregisterCallbacks detaches the same handlers and skips any source that is already null.
 */
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Serialization;
using Sydenor.UI.Screens.Common;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.UI.Screens.LaneWidth
{
    public class LaneWidthScreenController : EditRouteScreenControllerBase
    {
        private readonly LaneWidthScreen screen;
        private ARSummaryData summaryData;
        /// <summary>
        /// Null whenever ProjectController is null. The unregister path checks for this; Undo, Redo
        /// and InitScreen do not.
        /// </summary>
        public ARLaneWidthController LaneWidthController => ProjectController != null ? ProjectController.LaneWidthController : null;

        public LaneWidthScreenController(LaneWidthScreen screen) : base(screen)
        {
            this.screen = screen;
        }

        public override void Undo() => LaneWidthController.Undo();

        public override void Redo() => LaneWidthController.Redo();

        /// <summary>
        /// Reads from the scene controller. Setting it writes the same value to both the scene and
        /// the cached summary data, saves the summary through the project, then sends an analytics
        /// event without waiting for it.
        /// </summary>
        public bool LeftHanded
        {
            get => SceneController.LeftHanded;
            set
            {
                var summaryData = GetSummaryData();
                SceneController.LeftHanded = summaryData.LeftHanded = value;
                ProjectController.SaveSummaryData(summaryData);
                Analytics.SendTrafficDirectionInteractionEventAsync(value).AsyncCall(nameof(LeftHanded));
            }
        }

        /// <summary>
        /// Display options are applied before the screen is filled with the current video,
        /// distance, playback speed, timeline and undo/redo state. The loading overlay is hidden
        /// last, after everything is in place.
        /// </summary>
        protected override void InitScreen()
        {
            base.InitScreen();
            UpdateDisplayOptions();
            screen.SetVideo(SceneController.TargetTexture);
            screen.SetRouteDistance(SceneController.TotalDistance);
            screen.UpdatePlaybackSpeed(ScenePositionController.PlaybackSpeed, ScenePositionController.RelativePlaybackSpeed);
            screen.CurrentDistanceChanged(ScenePositionController.TargetDistance, ScenePositionController.IsPlaying);
            screen.UpdateTimelinePoints();
            screen.AttachARManipulator(LaneWidthController.ARInputHandler);
            screen.UpdateHistoryControl(LaneWidthController.CanUndo(), LaneWidthController.CanRedo());
            TransformationTools.ObjectOutlineController.Clear();
            screen.HideFullScreenLoading();
        }

        /// <summary>
        /// Loads the summary from the project on first use and reuses the cached object afterwards,
        /// so later LeftHanded changes edit and save that same instance.
        /// </summary>
        private ARSummaryData GetSummaryData() => summaryData ??= ProjectController.LoadSummaryData();

        /// <summary>
        /// Sets up the scene for lane-width editing: lane-rider, edit-distance and width helpers
        /// and the trajectory view are shown, while light helpers, distance visibility and sounds
        /// are switched off.
        /// </summary>
        public override void UpdateDisplayOptions()
        {
            base.UpdateDisplayOptions();
            SceneController.SetLightHelpersActive(false);
            SceneController.SetLaneRidersHelperActive(true);
            SceneController.SetDistanceVisibilityHelperActive(false);
            SceneController.SetEditDistanceHelperActive(true);
            SceneController.SetWidthHelpersActive(true);
            SceneController.SetTrajectoryVisualizationActive(true, false, true, true, 0.1f);
            SceneController.SetSoundsActive(false);
        }

        /// <summary>
        /// Every handler added here is removed with the same reference in UnregisterCallbacks. A
        /// handler added without a matching removal would keep this screen attached to the scene's
        /// events.
        /// </summary>
        protected override void RegisterCallbacks()
        {
            base.RegisterCallbacks();
            ScenePositionController.PlayStateChanged += screen.PlayModeUpdate;
            ScenePositionController.TargetDistanceChanged += screen.CurrentDistanceChanged;
            ScenePositionController.PlaybackSpeedChanged += OnPlaybackSpeedChanged;
            LaneWidthController.PointsChanged += screen.UpdateKeyframes;
            LaneWidthController.HistoryChanged += OnHistoryChanged;
            LaneWidthController.PointerManipulation += screen.UpdateCursor;
        }

        protected override void UnregisterCallbacks()
        {
            base.UnregisterCallbacks();
            if (ScenePositionController != null)
            {
                ScenePositionController.PlayStateChanged -= screen.PlayModeUpdate;
                ScenePositionController.TargetDistanceChanged -= screen.CurrentDistanceChanged;
                ScenePositionController.PlaybackSpeedChanged -= OnPlaybackSpeedChanged;
            }

            if (LaneWidthController != null)
            {
                LaneWidthController.PointsChanged -= screen.UpdateKeyframes;
                LaneWidthController.HistoryChanged -= OnHistoryChanged;
                LaneWidthController.PointerManipulation -= screen.UpdateCursor;
            }
        }

        /// <summary>
        /// Wrapper that fits the single-argument event to the screen's playback-speed update, which
        /// InitScreen calls with two values.
        /// </summary>
        private void OnPlaybackSpeedChanged(float speed) => screen.UpdatePlaybackSpeed(speed);

        /// <summary>
        /// A history change can add, move or remove points, so the keyframes are redrawn and the
        /// undo/redo buttons are re-enabled to match.
        /// </summary>
        private void OnHistoryChanged()
        {
            screen.UpdateKeyframes();
            screen.UpdateHistoryControl(LaneWidthController.CanUndo(), LaneWidthController.CanRedo());
        }
    }
}
