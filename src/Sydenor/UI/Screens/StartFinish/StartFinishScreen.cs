/*
 * Runs the start/finish editing step of a route, where toolbox buttons and float fields set the
 * route's start distance and its length through a StartFinishScreenController created in
 * Initialize. Button clicks use the timeline cursor distance, while the fields pass typed values,
 * and the finish field is read as a length measured from the start rather than as an absolute
 * distance. UpdateKeyframes rebuilds the split markers on the timeline from the scene's split
 * points and then refreshes the toolbox, so button enabled state and field values follow the
 * controller. Keyboard shortcuts drive playback, seeking and undo/redo through the same
 * controller.
 */
using System;
using System.Collections.Generic;
using Sydenor.Backend.AR.Object;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Shortcuts;
using SydenorLib.Utils;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.StartFinish
{
    public class StartFinishScreen : EditRouteScreenBase
    {
        /// <summary>
        /// Split markers keyed by split point Id, so each rebuild can take the previous markers off
        /// the timeline before adding new ones; Add throws if one rebuild produces the same Id
        /// twice.
        /// </summary>
        private readonly Dictionary<Guid, VisualElement> splitKeyframes = new();

        private StartFinishScreenController controller;

        private VisualElement startKeyframe;
        private VisualElement finishKeyframe;

        private Button setStartButton;
        private FloatField startField;

        private Button setFinishButton;
        private FloatField finishField;

        public override ScreenStep CurrentStep => ScreenStep.StartFinish;

        protected override void Initialize()
        {
            base.Initialize();
            // Assigned to both the base-class field and the typed field, so base-class logic and
            // this screen share one controller instance.
            baseController = controller = new StartFinishScreenController(this);
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            var toolBox = root.Q("ToolBox");
            setStartButton = toolBox.Q("StartHeader").Q<Button>();
            startField = toolBox.Q<FloatField>("StartField");

            setFinishButton = toolBox.Q("FinishHeader").Q<Button>();
            finishField = toolBox.Q<FloatField>("FinishField");

            // Buttons read the timeline cursor distance at click time, not the value shown in the
            // field.
            setStartButton.clickable.clicked += () => controller.SetStartDistance(controller.TimelineCursorDistance);
            setFinishButton.clickable.clicked += () => controller.SetFinishDistance(controller.TimelineCursorDistance);

            startField.RegisterValueChangedCallback(evt => controller.SetStartDistance(evt.newValue));
            // The finish field holds the route length, so a typed value becomes finish distance
            // StartDistance + value; e.g. start 200 and typed 1000 puts the finish at 1200.
            finishField.RegisterValueChangedCallback(evt => controller.SetRouteLength(evt.newValue));
            globalKeyframeControl.SetCurrentPositionActive(false);

            // The loading overlay stays up until the controller hides it at the end of its screen
            // initialization.
            ShowFullScreenLoading();
            controller.OnScreenReloaded(UpdateProgress);
        }

        public override void UpdateKeyframes()
        {
            // Removes the markers from the previous rebuild first, so repeated calls do not stack
            // duplicates on the timeline.
            splitKeyframes.Values.ForEach(x => x?.RemoveFromHierarchy());
            splitKeyframes.Clear();
            controller.SceneController.GetSplitPoints().ForEach(x =>
            {
                // Split points outside the ruler's visible range get no marker, so showing them
                // after a scroll or zoom needs another UpdateKeyframes call.
                if (!timelineRuler.IsDistanceVisible(controller.SceneController.GetDistance(x.Frame)))
                    return;

                var split = CreateSplitKeyframe(x);
                timelineView.Add(split);
                splitKeyframes.Add(x.Id, split);
            });

            startKeyframe?.RemoveFromHierarchy();
            finishKeyframe?.RemoveFromHierarchy();
            startKeyframe = null;
            finishKeyframe = null;

            TooltipCreation(timelineView);
            UpdateToolbox();
        }

        protected override void UpdateToolbox()
        {
            // Enabled state is recomputed from the cursor distance on every refresh, by converting
            // it to a frame and asking the scene whether it is allowed.
            setStartButton.SetEnabled(controller.CanSetStart(controller.TimelineCursorDistance));
            setFinishButton.SetEnabled(controller.CanSetFinish(controller.TimelineCursorDistance));

            // SetValueWithoutNotify keeps the callbacks registered in LoadViews from firing, which
            // would otherwise write the same value back through SetStartDistance or
            // SetRouteLength.
            startField.SetValueWithoutNotify(controller.StartDistance);
            finishField.SetValueWithoutNotify(controller.RouteLength);
        }

        protected override void GlobalKeyHandling()
        {
            base.GlobalKeyHandling();

            var shortcut = ShortcutController.Instance;

            // Video control shortcuts
            shortcut.CheckInput(ShortcutActionType.VideoPlayToggle, () => { controller.ScenePositionController.TogglePlay(); });

            // With the precise modifier held, a jump is 1 unit instead of 10; the sign gives the
            // direction.
            shortcut.CheckInput(ShortcutActionType.VideoForward,
                precise => { controller.ScenePositionController.JumpDistance(precise ? 1.0f : 10.0f); });

            shortcut.CheckInput(ShortcutActionType.VideoBackward,
                precise => { controller.ScenePositionController.JumpDistance(precise ? -1.0f : -10.0f); });

            shortcut.CheckInput(ShortcutActionType.HistoryUndo, controller.Undo);
            shortcut.CheckInput(ShortcutActionType.HistoryRedo, controller.Redo);
        }

        #region Keyframe events
        protected override void JumpToPreviousKeyframe()
        {
        }

        protected override void JumpToNextKeyframe()
        {
        }

        protected override void ToggleKeyframe()
        {
        }
        #endregion
    }
}
