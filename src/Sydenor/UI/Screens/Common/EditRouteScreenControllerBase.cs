using System;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Project.Remote.Model;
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
using SydenorLib.Maths;
using SydenorLib.Utils.Threading;

namespace Sydenor.UI.Screens.Common
{
    /// <summary>
    /// Base for the route-editing screen controllers. All of them share one ARProjectController on
    /// the "AR" GameObject, and a reference count decides when that component is destroyed.
    /// </summary>
    public abstract class EditRouteScreenControllerBase : ScreenController
    {
        protected readonly EditRouteScreenBase Screen;
        protected readonly IFeatureFlagManager featureManager;

        private CancellationTokenSource loadCts;

        // The AR project being edited
        public ARProjectController ProjectController { get; private set; }

        private ARModelsController ModelsController => ProjectController?.ModelsController;

        // ID of the project being edited
        public string ProjectId { get; private set; }
        public ARSceneControllerEditor SceneController => ProjectController?.SceneController;
        public ARScenePositionController ScenePositionController => ProjectController?.ScenePositionController;

        /// <summary>
        /// Metres added to the scene's TargetDistance to place the timeline cursor. Subclasses can
        /// override it.
        /// </summary>
        public virtual float TimelineCursorOffset => 8f;

        protected EditRouteScreenControllerBase(EditRouteScreenBase screen)
        {
            Screen = screen;

            featureManager = Caliburn.Micro.IoC.Get<IFeatureFlagManager>();

            var arGameObject = UnityEngine.GameObject.Find("AR");
            // Reuses the component when another controller already added it, so every screen edits
            // the same project instance.
            ProjectController = arGameObject.GetComponent<ARProjectController>() ?? arGameObject.AddComponent<ARProjectController>();
            // Balanced by the decrement in OnScreenDestroyed. The shared component is destroyed
            // only when the count drops to zero.
            ProjectController.ReferenceCount++;
        }

        public abstract void Redo();
        public abstract void Undo();

        // The distance of the timeline cursor from the route start in meters.
        public float TimelineCursorDistance => SceneController.TargetDistance + TimelineCursorOffset;

        // The cursor frame number corresponding to TimelineCursorDistance (Mesh module video)
        public float TimelineCursorFrame => SceneController.GetFrame(TimelineCursorDistance);

        // Cursor distance from the route start in absolute meters.
        public float CursorDistanceFromStart => SceneController.CursorDistanceFromStart;

        // Route start distance from the origin in meters.
        public float StartDistance => SceneController.StartDistance;

        // Route finish distance from the origin in meters.
        public float FinishDistance => SceneController.FinishDistance;

        // Route length in meters.
        public float RouteLength => FinishDistance - StartDistance;

        public float GetTimelineCursorDistance(float distance)
        {
            return distance + TimelineCursorOffset;
        }

        // Convert cursor distance from the route start (meters) to global (Unity) frame.
        public float GetDistanceFromOrigin(float distanceFromStart)
        {
            return SceneController.GetDistanceFromOrigin(distanceFromStart);
        }

        // Convert cursor distance from the global (Unity) frame to the route start (meters).
        public float GetDistanceFromStart(float distanceFromOrigin)
        {
            return SceneController.GetDistanceFromStart(distanceFromOrigin);
        }

        public void LoadProject(string projectId, bool forceReload, Action<float> progressCallback, bool loadAssets = true)
        {
            LoadProjectAsync(projectId, forceReload, progressCallback, loadAssets)
                .AsyncCall();
        }

        private async Task LoadProjectAsync(string projectId, bool forceReload, Action<float> progressCallback, bool loadAssets = true)
        {
            ProjectId = projectId;

            // A new load supersedes any load still running. Its token is cancelled, so the older
            // task ends in the OperationCanceledException branch.
            if (loadCts != null)
            {
                loadCts.Cancel();
                loadCts.Dispose();
            }
            loadCts = new CancellationTokenSource();
            // A local copy is kept so the finally block can tell whether a newer load has replaced
            // loadCts in the meantime.
            var cts = loadCts;
            var ct = cts.Token;
            try
            {
                // Load the project assets for the current screen.
                if (loadAssets)
                {
                    // Screen extras load before the project data and stop on the same token.
                    await LoadProjectExtras(ct);
                }

                // Load the remote project.
                await ProjectController.Load(ProjectId, forceReload, progressCallback, ct);

                // Once the project data has been loaded, initialize the screen and register any callback relying on project data.
                InitScreen();
                // RegisterCallbacks begins with UnregisterCallbacks, so a reload does not
                // subscribe the same handlers twice.
                RegisterCallbacks();
                Screen.OnLoadingFinished();

                // Assigned, not added with +=, so repeated loads replace the handler instead of
                // stacking it.
                SceneController.ShowTexturedChunksChanged = SceneController_ShowTexturedChunksChanged;
            }
            catch (OperationCanceledException)
            {
                // A cancelled load is expected when another load supersedes it, so it shows no
                // error dialog.
                Log.Info("Loading project cancelled.");
            }
            catch (Exception ex)
            {
                Log.Error($"Loading project failed: {ex.Message}\n{ex.StackTrace}");
                Screen.ShowErrorOpeningProjectDialog(); 
            }
            finally
            {
                // The source is disposed only if it is still the current one. A newer load owns
                // whatever loadCts holds now.
                if (loadCts == cts)
                {
                    loadCts.Dispose();
                    loadCts = null;
                }
            }
        }

        // When the app is in background, all Unity objects are destroyed and everything needs to be reloaded.
        public virtual void OnScreenReloaded(Action<float> progressCallback)
        {
            // Nothing has been loaded yet, so there is nothing to reload.
            if (string.IsNullOrEmpty(ProjectId)) return;
            LoadProjectAsync(ProjectId, false, progressCallback).AsyncCall();
        }

        // Go to the next screen in the app flow.
        public void ContinueToNextScreen()
        {
            var nextStep = Screen.CurrentStep.Next();
            // PushNextScreen is looked up by its name as a string. Renaming or making that method
            // private breaks this only at run time.
            var methodInfo = this.GetType().GetMethod("PushNextScreen",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The type of the next screen is known only at run time, so the generic method is
            // built through reflection.
            var genericMethodInfo = methodInfo.MakeGenericMethod(nextStep.GetScreenType());
            genericMethodInfo.Invoke(this, null);
        }

        protected void PushNextScreen<T>() where T : UIScreen
        {
            // Only screens that implement IRemoteProjectScreen receive the project id. Other
            // screens are pushed without it.
            if (ScreensManager.Instance.PushScreen<T>() is IRemoteProjectScreen screen)
            {
                screen.LoadProject(ProjectId, false);
            }
        }

        protected virtual Task LoadProjectExtras(CancellationToken ct)
        {
            return Task.CompletedTask;
        }

        public virtual void OnScreenDestroyed()
        {
            UnregisterCallbacks();
            if (--ProjectController.ReferenceCount <= 0)
            {
                UnityEngine.Object.Destroy(ProjectController);
            }
        }

        /// <summary>
        /// Disabling keeps the reference on ProjectController. Only OnScreenDestroyed releases it.
        /// </summary>
        public virtual void OnScreenDisabled()
        {
            UnregisterCallbacks();
        }
        
        public virtual void UpdateDisplayOptions()
        {
            if (SceneController != null)
            {
                // Always disable mask models. Can be enabled later via settings.
                SceneController.ShowMaskModels = false;
            }
        }

        /// <summary>
        /// Called after the project has been loaded. Subclasses may override this method to perform additional initialization.
        /// </summary>
        protected virtual void InitScreen()
        {
            if (ModelsController != null)
            {
                // Disable asset selection in scene.
                ModelsController.SetSelectionValidator(null);
            }

            DisableStartFinishStepIfNeeded();
        }

        /// <summary>
        /// Called after the project has been loaded.
        /// Override this method to register any callback relying on project Data.
        /// Be sure to call base.RegisterCallbacks() before any subscription or EditRouteScreenController might not work properly.
        /// </summary>
        protected virtual void RegisterCallbacks()
        {
            // Unregisters first, so overrides that call base before subscribing stay idempotent
            // across reloads.
            UnregisterCallbacks();
        }

        protected virtual void UnregisterCallbacks()
        {
        }

        async void SceneController_ShowTexturedChunksChanged()
        {
            // Returns early unless textures are shown but not yet loaded. That keeps the overlay
            // from appearing on every toggle.
            if (SceneController == null) return;
            if (!SceneController.IsChunkTexturesShown) return;
            if (SceneController.IsChunkTexturesLoaded) return;

            Screen.ShowFullScreenLoading(I18n.Ugc.Get("loading3DWorld").ToUpper());
            try
            {
                // Give 1 frame to display the full screen loading above.
                await Task.Yield();
                await SceneController.LoadChunkTexturesAsync((i, n) =>
                {
                    // Progress is clamped to 0..1 before it is scaled. For example, i = 3 and n =
                    // 4 give "75 %".
                    var percentage = VTMath.RoundToInt(100 * UnityEngine.Mathf.Clamp01(i / (float)n));
                    Screen.ShowFullScreenLoadingProgress($"{percentage} %");
                });
            }
            finally
            {
                // The overlay is hidden even when loading throws.
                Screen.HideFullScreenLoading();
            }
        }

        private void DisableStartFinishStepIfNeeded()
        {
            if (ProjectController == null) return;
            RemoteProjectData data = ProjectController.ProjectData;
            if (data == null) return;
            // Published or just-published projects lock the start/finish step, except for users
            // who have the admin flag.
            if ((data.IsPublished() || ProjectController.IsJustPublished)
                && !featureManager.GetBool(FeatureFlag.SydenorUgcAdmin))
            {
                Screen.DisableStartFinishStep();
            }
        }
        
    }
}
