/*
 * Binds the animation controls inside one UI Toolkit container to an ARAnimationController.
 * Buttons and toggles forward user input to the controller, and controller events (selection,
 * state, history, keyframes, target distance) push values back into the controls with
 * SetValueWithoutNotify, so the controls' own callbacks do not write them back. The container gets
 * the "active" class only while exactly one model is selected, and the "animationMode" class while
 * the controller reports animation mode. The enabled flag mirrors that mode and decides whether
 * selection changes set the controller's ActiveModel.
 */
using System.Linq;
using Sydenor.Backend.AR.Object;
using Sydenor.UI.Elements.TextFields;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.ContentMenu
{
    public class AnimationPanel
    {
        private readonly VisualElement container;
        private readonly Button animationToggle;
        private readonly Toggle hideOutside;
        private readonly UnitFloatField distanceField;
        private readonly Button resetButton;
        private readonly Button insertCurrentDistanceButton;
        private readonly Toggle holdCameraDistanceToggle;

        private readonly ARAnimationController animationController;

        /// <summary>
        /// Set only by OnStateChanged, so it stays false until the controller's first StateChanged
        /// event.
        /// </summary>
        private bool enabled;
        /// <summary>
        /// Last distance shown in or applied from the field; used to drop submits that barely
        /// differ.
        /// </summary>
        private float previousDistance;

        public AnimationPanel(VisualElement root, ARAnimationController animationController)
        {
            this.animationController = animationController;

            container = root.Q<VisualElement>("AnimationPanelContainer");
            animationToggle = container.Q<Button>("AnimationToggle");
            hideOutside = container.Q<Toggle>("HideOutside");

            distanceField = container.Q<UnitFloatField>("DistanceField");

            resetButton = container.Q<Button>("ResetButton");
            insertCurrentDistanceButton = container.Q<Button>("InsertCurrentDistanceButton");

            holdCameraDistanceToggle = container.Q<Toggle>("HoldCameraDistanceToggle");

            holdCameraDistanceToggle.RegisterValueChangedCallback(e =>
                animationController.HoldCameraDistance = e.newValue);

            hideOutside.RegisterValueChangedCallback(e =>
                animationController.ToggleHideOutside(e.newValue, true));

            animationToggle.clicked += AnimationToggle;

            distanceField.RegisterSubmitCallback(e =>
            {
                // Changes of 0.01 or less are ignored: with 5.00 stored, a submit of 5.005 does
                // nothing, while 5.02 is sent to SetDistance and becomes the new stored value.
                if (System.Math.Abs(e.newValue - previousDistance) > 0.01f)
                {
                    animationController.SetDistance(e.newValue);
                    previousDistance = e.newValue;
                }
            });
            // Negative distances are not accepted; the upper bound is float.MaxValue.
            distanceField.SetMinMax(0, float.MaxValue);

            resetButton.clicked += animationController.ResetTransform;
            insertCurrentDistanceButton.clicked += animationController.InsertInterpolatedKeyframe;

            // Sets the toggle label once before any controller event arrives.
            UpdateAnimationMode();

            animationController.ModelsController.SelectionChanged += OnSelectionChange;
            animationController.StateChanged += OnStateChanged;
            animationController.HistoryChanged += OnHistoryChanged;
            animationController.KeyframesChanged += UpdateDistance;
            animationController.PositionController.TargetDistanceChanged += TargetDistanceChanged;
        }

        /// <summary>
        /// Both arguments are ignored; any change of the target distance refreshes the field from
        /// the controller.
        /// </summary>
        private void TargetDistanceChanged(float arg1, bool arg2)
        {
            UpdateDistance();
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the panel, and detaches the handlers
        /// listed here.
        /// </summary>
        ~AnimationPanel()
        {
            animationToggle.clicked -= AnimationToggle;
            animationController.ModelsController.SelectionChanged -= OnSelectionChange;
            animationController.HistoryChanged -= OnHistoryChanged;
            animationController.KeyframesChanged -= UpdateDistance;
            animationController.PositionController.TargetDistanceChanged -= TargetDistanceChanged;
        }

        private void OnStateChanged(bool animationMode)
        {
            container.EnableInClassList("animationMode", animationMode);
            enabled = animationMode;
            UpdateControls();
        }

        private void OnHistoryChanged()
        {
            UpdateControls();
        }

        private void OnSelectionChange()
        {
            // Exactly one selected model counts; zero or several leave the panel inactive.
            var hasModel = animationController.ModelsController.SelectedModelIds.Count == 1;

            container.EnableInClassList("active", hasModel);

            // Outside animation mode only the CSS class changes; the controller's ActiveModel is
            // left untouched.
            if (!enabled)
                return;

            // In animation mode the ActiveModel is reassigned even when the selection is empty or
            // has several models, taking the first selected model or the default when there is
            // none; the controls are refreshed only for a single model.
            animationController.ActiveModel = animationController.ModelsController.SelectedModels.FirstOrDefault();

            if (!hasModel)
                return;

            UpdateControls();
        }

        private void UpdateDistance()
        {
            // Without an animation the field keeps whatever value it last showed.
            if (!animationController.HasAnimation)
                return;

            // Storing the same value in previousDistance means resubmitting the displayed number
            // does not call SetDistance again.
            distanceField.SetValueWithoutNotify(animationController.CurrentObjectDistance);
            previousDistance = animationController.CurrentObjectDistance;
        }

        private void UpdateControls()
        {
            // Written without notify so the toggle's change callback does not call
            // ToggleHideOutside again.
            hideOutside.SetValueWithoutNotify(animationController.HideOutside);

            holdCameraDistanceToggle.SetValueWithoutNotify(animationController.HoldCameraDistance);

            UpdateAnimationMode();
        }

        private void AnimationToggle()
        {
            // HasAnimation can flip here, so the button label is refreshed right after the toggle.
            animationController.ToggleAnimation();
            UpdateAnimationMode();
        }

        private void UpdateAnimationMode()
        {
            animationToggle.text = animationController.HasAnimation ? "Remove Animation" : "Add Animation";
        }
    }
}
