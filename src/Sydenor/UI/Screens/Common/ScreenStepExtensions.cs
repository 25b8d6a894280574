/*
 * Maps each ScreenStep to the screen type that shows it and orders the steps into two phases and a
 * linear flow. Phase checks and Next both compare the enum's numeric values, so they depend on the
 * order in which ScreenStep is declared. The base edit-route controller uses Next and
 * GetScreenType to push the following screen.
 */
using System;
using Sydenor.UI.Screens.AssetEditor;
using Sydenor.UI.Screens.Cutting;
using Sydenor.UI.Screens.HeightProfile;
using Sydenor.UI.Screens.Import;
using Sydenor.UI.Screens.Lighting;
using Sydenor.UI.Screens.LaneWidth;
using Sydenor.UI.Screens.Models;
using Sydenor.UI.Screens.StartFinish;
using Sydenor.UI.Screens.Submit;
using Sydenor.UI.Screens.Summary;
using Sydenor.UI.Screens.Visibility;

namespace Sydenor.UI.Screens.Common
{
    public static class ScreenStepExtensions
    {
        /// <summary>
        /// Counts every declared ScreenStep value, including any that have no place in the Next
        /// flow.
        /// </summary>
        public static int StepCount => Enum.GetValues(typeof(ScreenStep)).Length;

        /// <summary>
        /// Any step missing from this switch throws, so a newly added enum value must also be
        /// mapped here before a screen for it can be pushed.
        /// </summary>
        public static Type GetScreenType(this ScreenStep step)
        {
            return step switch
            {
                ScreenStep.Import => typeof(ImportScreen),
                ScreenStep.Cutting => typeof(CuttingScreen),
                ScreenStep.Submit => typeof(SubmitScreen),
                ScreenStep.StartFinish => typeof(StartFinishScreen),
                ScreenStep.Segments => typeof(SegmentsScreen),
                ScreenStep.LaneWidth => typeof(LaneWidthScreen),
                ScreenStep.Lighting => typeof(LightingScreen),
                ScreenStep.Models => typeof(ModelsScreen),
                ScreenStep.Visibility => typeof(VisibilityScreen),
                ScreenStep.HeightProfile => typeof(HeightProfileScreen),
                ScreenStep.Summary => typeof(SummaryScreen),
                ScreenStep.ModelEditor => typeof(AssetEditorScreen),
                _ => throw new ArgumentOutOfRangeException($"Unknown screen for step {step}")
            };
        }
        
        // Last step of Phase 1
        public static ScreenStep LastPhase1Screen = ScreenStep.Submit;
        // First step of Phase 2
        public static ScreenStep FirstPhase2Screen = ScreenStep.StartFinish;

        public static bool IsPhase1(this ScreenStep step)
        {
            // LastPhase1Screen is a mutable static field, so changing it shifts the boundary for
            // every caller. A step counts as phase 1 when its value is less than or equal to the
            // field's value.
            return step <= LastPhase1Screen;
        }

        public static bool IsPhase2(this ScreenStep step)
        {
            // This is the exact complement of IsPhase1, so every step belongs to exactly one
            // phase.
            return step > LastPhase1Screen;
        }

        public static ScreenStep Next(this ScreenStep step)
        {
            // Next adds one to the value, which assumes consecutive enum values. Summary has no
            // successor, and any value above Summary is rejected, so steps declared after Summary
            // cannot be reached this way.
            return step switch
            {
                ScreenStep.Summary => throw new ArgumentOutOfRangeException("No next screen after Summary"),
                _ when step > ScreenStep.Summary => throw new ArgumentOutOfRangeException($"Unknown screen for step {step}"),
                _ => step + 1
            };
        }
    }
}
