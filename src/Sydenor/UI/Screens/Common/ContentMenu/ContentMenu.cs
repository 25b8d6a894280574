/*
 * Drives the step navigation sidebar of the project editor: one button per ScreenStep, a back
 * button to the projects screen, a help button, and a compact/extended toggle whose state is held
 * in a static field and saved to app settings. Step buttons are looked up by name and stored in
 * enum order, so a button's array index is cast back to its ScreenStep. A step click reaches
 * NavigateToStep, which calls the generic NavigateToStepGen through reflection with the screen
 * type mapped from the step, then refreshes which buttons are selected, shown and enabled. Moving
 * backwards unwinds the screen stack; the pushed screen receives the current project id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Caliburn.Micro;
using Sydenor.Backend.AR.Route;
using Sydenor.Backend.Settings;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.Utils;
using SydenorLib.Logging;
using SydenorLib.Utils;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.ContentMenu
{
    public class ContentMenu
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        private readonly AppSettingsManager settingsManager;

        private ScreenStep currentStep;
        public ScreenStep CurrentStep => currentStep;

        private readonly VisualElement background;
        private readonly Button backButton;
        /// <summary>
        /// Replaced in the constructor by an array built from the enum values, so its real length
        /// follows the enum's value count.
        /// </summary>
        private readonly Button[] stepButtons = new Button[ScreenStepExtensions.StepCount];
        private readonly Button extendButton;
        private readonly Button helpButton;

        private const string ExtentIconPath = "Icons/icon-extend";
        private const string ExtentBackIconPath = "Icons/icon-extend-back";

        /// <summary>
        /// Looked up by name, so renaming NavigateToStepGen leaves this null and every
        /// NavigateToStep call would throw.
        /// </summary>
        private static readonly MethodInfo NavigateToStepGenMethod =
            typeof(ContentMenu).GetMethod("NavigateToStepGen", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Static, so the last state chosen in any instance is the one the extend button toggles
        /// from; each constructor reloads it from saved settings.
        /// </summary>
        private static bool compactMode = false;

        public ContentMenu(VisualElement root, ScreenStep currentStep)
        {
            settingsManager = IoC.Get<AppSettingsManager>();
            compactMode = settingsManager.Load().CompactMenu;

            this.currentStep = currentStep;

            background = root.Q("Background");

            helpButton = background.Q<Button>("HelpButton");
            helpButton.clicked += HelpButtonClicked;

            backButton = background.Q<Button>("BackButton");
            // Index i holds the button for the ScreenStep with value i, which relies on the enum
            // values running 0, 1, 2 in order; an enum value missing from StepButtonsNames makes
            // this lookup throw.
            stepButtons = Enum.GetValues(typeof(ScreenStep)).Cast<ScreenStep>()
                .Select(x => background.Q<Button>(StepButtonsNames[x]))
                .ToArray();

            extendButton = background.Q<Button>("ExtendButton");

            // Applies the saved state to the layout and icon, and saves it back.
            SwitchExtendedPanel(compactMode);

            backButton.clicked += OnBackButtonClicked;
            // The step is recovered from the button's index at click time, not captured per
            // button.
            stepButtons.ForEach((x) => x.clicked += () => { OnStepButtonClicked((ScreenStep)Array.IndexOf(stepButtons, x)); });
            extendButton.clicked += () => SwitchExtendedPanel(!compactMode);

            UpdateCurrentStep();
        }

        private void HelpButtonClicked()
        {
            KnowledgeBaseHelper.OpenKnowledgeBase(currentStep);
        }

        private static readonly Dictionary<ScreenStep, string> StepButtonsNames = new Dictionary<ScreenStep, string>
        {
            { ScreenStep.Import, "ImportButton" },
            { ScreenStep.Cutting, "EditButton" },
            { ScreenStep.Submit, "SubmitButton" },
            { ScreenStep.StartFinish, "StartFinishButton" },
            { ScreenStep.Segments, "SegmentsButton" },
            { ScreenStep.LaneWidth, "LaneWidthButton" },
            { ScreenStep.Lighting, "LightingButton" },
            { ScreenStep.Models, "ObjectsButton" },
            { ScreenStep.Visibility, "VisibilityButton" },
            { ScreenStep.HeightProfile, "HeightProfileButton" },
            { ScreenStep.Summary, "FinalizeButton" },
            { ScreenStep.ModelEditor, "ModelEditorButton" }
        };

        

        /// <summary>
        /// Kept so a repeated DisableStartFinishStep call unregisters the previous mouse-enter
        /// handler instead of stacking another one.
        /// </summary>
        private EventCallback<MouseEnterEvent> startFinishTooltipCallback;

        public void DisableStartFinishStep(string tooltip)
        {
            var button = stepButtons[(int) ScreenStep.StartFinish];

            button.SetEnabled(false);
            button.tooltip = tooltip;

            if (startFinishTooltipCallback != null)
                button.UnregisterCallback(startFinishTooltipCallback);

            // Registers a mouse-enter handler that starts the tooltip hover on the disabled
            // button.
            startFinishTooltipCallback = _ => TooltipHandler.StartHover(button);
            button.RegisterCallback(startFinishTooltipCallback);
        }

        private void UpdateCurrentStep()
        {
            // ModelEditor has no entry in KnowledgeBaseArticles, so the help button is hidden on
            // that step.
            helpButton.SetDisplay(KnowledgeBaseHelper.KnowledgeBaseArticles.ContainsKey(currentStep));

            stepButtons.ForEach(x => x.RemoveFromClassList("selected"));

            stepButtons[(int)currentStep].AddToClassList("selected");

            // In phase 1 only phase-1 buttons are shown and only steps up to the current one are
            // enabled: at step value 1, buttons 0 and 1 are enabled and all later ones disabled.
            if (currentStep.IsPhase1())
            {
                stepButtons.ForEach((x) =>
                {
                    x.SetDisplay(((ScreenStep)stepButtons.IndexOf(x)).IsPhase1());
                });

                stepButtons.ForEach((x) => { x.SetEnabled(stepButtons.IndexOf(x) <= (int)currentStep); });
            }
            else
            {
                // In phase 2 every phase-2 button is shown and all buttons are enabled.
                stepButtons.ForEach((x) => { x.SetDisplay(((ScreenStep) stepButtons.IndexOf(x)).IsPhase2()); });
                stepButtons.ForEach((x) => { x.SetEnabled(true); });
            }
        }

        private void OnBackButtonClicked()
        {
            UIController.Instance.ShowProjectsScreen();
        }

        private void OnStepButtonClicked(ScreenStep step)
        {
            if (currentStep == step)
                return;

            // Forward jumps are refused within phase 1 even if the button were clickable; the
            // attempt is only logged.
            if (currentStep.IsPhase1() && step > currentStep)
            {
                Log.Error("Can't jump to next step in phase 1");
                return;
            }

            NavigateToStep(step);
        }
        
        public void NavigateToStep(ScreenStep step)
        {
            // The screen type is known only at runtime, so the generic method is closed over it by
            // reflection before being invoked.
            NavigateToStepGenMethod.MakeGenericMethod(step.GetScreenType()).Invoke(this, new object[] { step });
            UpdateCurrentStep();
        }

        private void NavigateToStepGen<T>(ScreenStep step) where T : UIScreen
        {
            var screensManager = ScreensManager.Instance;

            // Any navigation away from LaneWidth first runs
            // RouteTransformerManager.UpdateEverything.
            if (currentStep == ScreenStep.LaneWidth)
            {
                RouteTransformerManager.UpdateEverything();
            }

            if (step < currentStep)
            {
                // If a screen of the target type is already on the stack, popping to it finishes
                // the move and no new screen is pushed.
                if (screensManager.TryPopToScreen<T>(out _))
                    return;
                
                // Otherwise steps are walked from the last value down to just above the target,
                // and each later step's screen found on the stack is popped together with
                // everything above it.
                var screenSteps = Enum.GetValues(typeof(ScreenStep)).Cast<ScreenStep>().Reverse();
                foreach (var screenStep in screenSteps)
                {
                    if (screenStep <= step)
                        break;

                    var s = screensManager.GetScreen(screenStep.GetScreenType());
                    if (s == null)
                        continue;
                    
                    screensManager.PopToScreen(s);
                    screensManager.PopScreen();
                }
            }

            // Captured before the push, because pushing changes which screen is on top.
            var top = screensManager.TopScreen as IRemoteProjectScreen;
            var newScreen = screensManager.PushScreen<T>();

            // The project is handed over only when both screens implement IRemoteProjectScreen;
            // otherwise the new screen gets no project id and an error is logged.
            if (top != null
                && newScreen is IRemoteProjectScreen remoteProjectScreen)
                remoteProjectScreen.LoadProject(top.CurrentProjectId, false);
            else
                Log.Error("Cannot transfer project data into new screen, should be done with IRemoteProjectScreen (from " + top?.GetType().Name + " to " + typeof(T).Name + ")");

            currentStep = step;
        }

        /// <summary>
        /// The parameter hides the static field, hence the class-qualified assignment on the next
        /// line.
        /// </summary>
        private void SwitchExtendedPanel(bool compactMode)
        {
            ContentMenu.compactMode = compactMode;
            background.SetClass("compact", compactMode);
            // The compact layout shows the extend icon and the extended layout shows the back
            // icon.
            extendButton.iconImage = UnityEngine.Resources.Load<UnityEngine.Texture2D>(compactMode ? ExtentBackIconPath : ExtentIconPath);
            settingsManager.Save(s => s.CompactMenu = compactMode);
        }
    }
}
