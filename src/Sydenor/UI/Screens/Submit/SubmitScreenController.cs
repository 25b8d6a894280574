/*
 * Drives the submit screen: it loads a local project by id, validates it in the background, turns
 * the validation report into display lines for the screen, and submits the project.
 * SubmitProjectAsync uses the project data and report stored by the last load, so a load must have
 * finished first. A scheduler callback on the screen's UI document polls the state of each video
 * file every FileCheckInterval milliseconds once a project has finished loading, and raises
 * FileChangeDetected when the list differs from the previous poll. Work after awaits switches back
 * to the main thread before touching the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using JetBrains.Annotations;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.VideoStability;
using Sydenor.UI.Analytics;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Screens.Import;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Submit
{
    public class SubmitScreenController : ScreenController
    {
        /// <summary>
        /// Milliseconds, as taken by the UI Toolkit scheduler's Every.
        /// </summary>
        private const int FileCheckInterval = 1000;

        private readonly IFeatureFlagManager featureFlagManager;

        private readonly ProjectsManager projectsManager;
        private readonly SubmitScreen screen;
        private readonly IUiAnalyticsManager uiAnalyticsManager;

        private LocalProjectData projectData;
        /// <summary>
        /// Set to false at the start of each load and to true only at the end of LoadProjectAsync,
        /// so polling skips a project that is still loading.
        /// </summary>
        private bool projectLoaded;

        private ProjectValidationReport report;
        private VideoStabilityAnalyzer stabilityAnalyzer;

        /// <summary>
        /// Snapshot from the previous poll; an empty list means there is no baseline yet.
        /// </summary>
        private List<VideoFileCheckResult> lastFileStates = new();

        /// <summary>
        /// Public delegate field invoked from the poll tick when the file states change.
        /// </summary>
        public Action FileChangeDetected;

        [UsedImplicitly]
        public SubmitScreenController(SubmitScreen screen)
        {
            this.screen = screen;

            projectsManager = IoC.Get<ProjectsManager>();
            featureFlagManager = IoC.Get<IFeatureFlagManager>();
            uiAnalyticsManager = IoC.Get<IUiAnalyticsManager>();

            // Update file states every second
            var doc = screen.GetComponent<UIDocument>();
            // The scheduled item is tied to the document's root element; ticks that run before a
            // project has loaded return at once.
            doc.rootVisualElement.schedule.Execute(UpdateFileStates).Every(FileCheckInterval);
        }

        /// <summary>
        /// Load project to be reviewed
        /// </summary>
        public void LoadProject(int projectId, VideoStabilityAnalyzer stabilityAnalyzer)
        {
            this.stabilityAnalyzer = stabilityAnalyzer;
            // Reset before the lookup so polling pauses until the new validation completes.
            projectLoaded = false;
            // loading actual project
            projectData = projectsManager.GetLocalProject(projectId);

            // An unknown id hides the overlay and shows an error instead of validating;
            // projectData is then null, so OnScreenReloaded does nothing.
            if (projectData == null)
            {
                screen.HideFullScreenLoading();
                screen.ShowErrorOpeningProjectDialog();

                return;
            }

            // Fire-and-forget through AsyncCall, so LoadProject returns before validation
            // finishes.
            LoadProjectAsync().AsyncCall();
        }

        public void OnScreenReloaded()
        {
            // A reload revalidates the same project with the analyzer passed to the last load.
            if (projectData != null)
                LoadProject(projectData.Id, stabilityAnalyzer);
        }

        public void BackToImport()
        {
            if (!ScreensManager.Instance.TryPopToScreen<ImportScreen>(out _))
                Log.Warn("Import screen is not in the screen stack before submit screen!");
        }

        public void SubmitProject()
        {
            SubmitProjectAsync().AsyncCall();
        }

        public async Task SubmitProjectAsync()
        {
            // The analytics event is fire-and-forget and does not delay the submit.
            uiAnalyticsManager.SendLocalProjectSubmittedInteractionEventAsync(projectData.CloudId, projectData.Name)
                .AsyncCall();

            screen.ShowFullScreenLoading();

            // Submits using the report built by the last LoadProjectAsync.
            var result = await projectsManager.TrySubmitProjectAsync(projectData, report);

            // Returns to the Unity main thread before hiding the overlay or showing dialogs, since
            // UI elements are touched afterwards.
            await Awaitable.MainThreadAsync();
            screen.HideFullScreenLoading();

            // Results other than the three listed only hide the overlay and leave the screen as it
            // is.
            switch (result)
            {
                case ProjectsManager.SubmitResult.Success:
                    UIController.Instance.ShowProjectsScreen();
                    break;

                case ProjectsManager.SubmitResult.TooManyProjects:
                {
                    var dialog = SimpleDialog.Create(
                        I18n.Ugc.Get("submitScreenOnlyOneProjectAllowed"), null,
                        buttons: new SimpleDialog.ButtonDefinition(SimpleDialog.ButtonStyle.Neutral, "OK",
                            screen.HideDialog)
                    );
                    screen.ShowDialog(dialog);
                    break;
                }

                case ProjectsManager.SubmitResult.UploadFailed:
                    screen.ShowErrorUploadProjectDialog();

                    break;
            }
        }

        public async Task LoadProjectAsync()
        {
            // Validation and line building run on a background thread; only the final screen
            // update returns to the main thread.
            await Awaitable.BackgroundThreadAsync();

            var projectName = projectData.Name;

            report = await projectsManager.ValidateProjectAsync(projectData.Id, stabilityAnalyzer);

            // These three builders always run, but each can return an Empty item when its check
            // has nothing to report.
            var items = new List<SubmitScreen.ItemData>
            {
                GetStabilizationScoreLine(report),
                GetProjectStatusLine(report), GetProjectFilesLoadLine(report)
            };

            // Only show constraints that are relevant to be rechecked by the user (FuSydenor-11520)
            if (report.IsProjectValidable())
            {
                items.Add(GetVideoResolutionLine(report));
                items.Add(GetDurationLine(report));
                items.Add(GetDurationDiffLine(report));
                items.Add(GetValidPointsLine(report));
                items.Add(GetPositionContinuityLine(report));
                items.Add(GetPositionAccuracyLine(report));
            }

            // Lines without a title are not passed to the screen.
            items.RemoveAll(i => i.Title == null);

            await Awaitable.MainThreadAsync();

            // Short-circuit order: the admin flag passes whatever the report says, the power-user
            // flag passes when IsValidPowerUsers holds, and otherwise IsValid decides.
            var isValid = featureFlagManager.GetBool(FeatureFlag.SydenorUgcAdmin)
                          || (featureFlagManager.GetBool(FeatureFlag.SydenorUgcPowerUser) && report.IsValidPowerUsers())
                          || report.IsValid();

            screen.Set(projectName, isValid, items);
            screen.HideFullScreenLoading();

            projectLoaded = true;
        }

        private SubmitScreen.RatingItemData GetStabilizationScoreLine(ProjectValidationReport report)
        {
            // A NaN stability score means there is no score to show, so the line becomes Empty.
            if (double.IsNaN(report.StabilityScore.Value))
                return SubmitScreen.RatingItemData.Empty;

            return new SubmitScreen.RatingItemData
            {
                Valid = report.StabilityScore.IsValid,
                Title = I18n.Ugc.Get("submitLineStabilizationScoreHeader"),
                Value = (float)report.StabilityScore.Value,
                Text = I18n.Ugc.Get("submitLineStabilizationContText", 2.5f)
            };
        }

        private SubmitScreen.StringItemData GetProjectStatusLine(ProjectValidationReport report)
        {
            if (report.ProjectCheck.IsValid)
                return SubmitScreen.StringItemData.Empty;

            return new SubmitScreen.StringItemData
            {
                Valid = false, Title = I18n.Ugc.Get("submitLineProjectStatusHeader"),
                Value = I18n.Ugc.Get("submitLineProjectStatusText")
            };
        }

        private SubmitScreen.StringItemData GetProjectFilesLoadLine(ProjectValidationReport report)
        {
            // Shown only when the project check passed but the file check failed; a failed project
            // check produces the status line instead, so the two never appear together.
            if (!report.ProjectCheck.IsValid || report.ProjectFilesCheck.IsValid)
                return SubmitScreen.StringItemData.Empty;

            // The first count covers every checked file, not only the ones present; e.g. three
            // files with one missing and one unreadable give 3, 1 and 1.
            var loadedCount = report.ProjectFilesCheck.Value.Count;
            var missingCount = report.ProjectFilesCheck.Value.FindAll(x => x.Exists == false).Count;
            var permissionsCount = report.ProjectFilesCheck.Value.FindAll(x => x.HasReadPermissions == false).Count;

            return new SubmitScreen.StringItemData
            {
                Valid = false,
                Title = I18n.Ugc.Get("submitLineProjectFilesHeader"),
                Value = I18n.Ugc.Get("submitLineProjectFilesText", loadedCount, missingCount, permissionsCount)
            };
        }

        private SubmitScreen.StringItemData GetDurationLine(ProjectValidationReport report)
        {
            return new SubmitScreen.StringItemData
            {
                Valid = report.DurationCheck.IsValid,
                Title = I18n.Ugc.Get("submitLineDurationHeader"),
                Value = (report.DurationCheck.Value < TimeSpan.Zero ? "-" : "") +
                        report.DurationCheck.Value.ToString(@"hh\:mm\:ss")
            };
        }

        private SubmitScreen.StringItemData GetDurationDiffLine(ProjectValidationReport report)
        {
            return new SubmitScreen.StringItemData
            {
                Valid = report.DurationDifferenceCheck.IsValid,
                Title = I18n.Ugc.Get("submitLineDurationDiffHeader"),
                Value = report.DurationDifferenceCheck.Value.ToString(@"hh\:mm\:ss")
            };
        }

        private SubmitScreen.StringItemData GetValidPointsLine(ProjectValidationReport report)
        {
            // Item1 holds the total and Item2 the valid count; a zero total gives 0 percent
            // instead of dividing by zero, and 450 of 500 shows "90.0".
            var validCount = report.ValidPointCountCheck.Value.Item2;
            var totalCount = report.ValidPointCountCheck.Value.Item1;
            var percent = totalCount > 0 ? validCount * 100f / totalCount : 0;
            return new SubmitScreen.StringItemData
            {
                Valid = report.ValidPointCountCheck.IsValid,
                Title = I18n.Ugc.Get("submitLinePointsHeader"),
                Value = I18n.Ugc.Get("submitLinePointsText", validCount, totalCount, $"{percent:F1}")
            };
        }

        private SubmitScreen.StringItemData GetPositionContinuityLine(ProjectValidationReport report)
        {
            var distance = $"{report.MaximumDistanceBetweenPointsCheck.Value:F1}";
            var bounds = report.MaximumDistanceBetweenPointsCheck.Bounds;
            return new SubmitScreen.StringItemData
            {
                Valid = report.MaximumDistanceBetweenPointsCheck.IsValid,
                Title = I18n.Ugc.Get("submitLineDistanceContHeader"),
                Value = I18n.Ugc.Get("submitLineDistanceContText", distance, bounds)
            };
        }

        private SubmitScreen.StringItemData GetPositionAccuracyLine(ProjectValidationReport report)
        {
            // A negative precision is shown as "N/A"; this line is always marked valid.
            var distance = report.AveragePointPrecision.Value >= 0
                ? $"{report.AveragePointPrecision.Value:F1}"
                : "N/A";
            return new SubmitScreen.StringItemData
            {
                Valid = true, Title = I18n.Ugc.Get("submitLinePrecisionHeader"),
                Value = I18n.Ugc.Get("submitLinePrecisionText", distance)
            };
        }

        private SubmitScreen.StringItemData GetVideoResolutionLine(ProjectValidationReport report)
        {
            var resolution = report.VideoResolution.Value;
            return new SubmitScreen.StringItemData
            {
                Valid = true,
                Title = I18n.Ugc.Get("submitLineResolutionContHeader"),
                Value = I18n.Ugc.Get("submitLineResolutionContText", $"{resolution.x:F0}", $"{resolution.y:F0}")
            };
        }

        public void ReturnToImport()
        {
            // Unlike BackToImport, this pops straight to the import screen it looks up, without a
            // check that the lookup found one on the stack.
            var importScreen = ScreensManager.Instance.GetScreen(typeof(ImportScreen));
            ScreensManager.Instance.PopToScreen(importScreen);
        }

        private void UpdateFileStates()
        {
            if (projectData == null || !projectLoaded)
                return;

            var currentFileStates = GetFileStates();

            // A project with no video files, or a null file list, gives an empty list; the poll is
            // then skipped and the previous snapshot kept.
            if (currentFileStates.Count == 0)
                return;

            // The first non-empty poll only stores a baseline, so changes are reported from the
            // second poll onward; SequenceEqual compares items in order using their default
            // equality.
            if (lastFileStates.Count != 0)
            {
                if (currentFileStates.Count != lastFileStates.Count ||
                    !currentFileStates.SequenceEqual(lastFileStates))
                {
                    FileChangeDetected?.Invoke();
                }
            }

            lastFileStates = currentFileStates;
        }

        private List<VideoFileCheckResult> GetFileStates()
        {
            // One check per video file index; the entries themselves are not read, only their
            // positions are passed to CheckVideoFile.
            return projectData.VideoFiles?.Select((_, i) => projectsManager.CheckVideoFile(projectData.Id, i))
                .ToList() ?? new List<VideoFileCheckResult>();
        }
    }
}
