/*
 * Keeps one UIController reachable through Instance and chooses the first screen from the login
 * state. ShowProjectsScreen and Logout reuse the same ScreensManager stack.
 */
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.Auth;
using Sydenor.Backend.Video;
using Sydenor.UI.Screens;
using Sydenor.UI.Screens.Login;
using Sydenor.UI.Screens.Projects;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.UI
{
    /// <summary>
    /// Navigation between the start screens: Login when nobody is logged in, else the project list.
    /// </summary>
    public class UIController : MonoBehaviour
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static UIController Instance { get; private set; }

        /// <summary>The update-available dialog is offered once per session.</summary>
        public bool AllowShowingUpdateAvailableDialog { get; set; } = true;

        private ILoginManager loginManager;

        private void Awake()
        {
            // Set in Awake, which Unity runs before any Start, so other components can reach
            // Instance from their own Start.
            Instance = this;
            loginManager = IoC.Get<ILoginManager>();
        }

        private void Start()
        {
            // Fire-and-forget through AsyncCall.
            NavigateToStartupScreenAsync().AsyncCall();
        }

        public Task NavigateToStartupScreenAsync()
        {
            // Clears the stack, so the start screen is the only screen.
            ScreensManager.Instance.Clear();
            if (loginManager.IsLogged)
            {
                Log.Info("Showing projects of {User}", loginManager.LoggedUserFirebaseUid);
                ScreensManager.Instance.PushScreen<ProjectsScreen>();
            }
            else
            {
                ScreensManager.Instance.PushScreen<LoginScreen>();
            }
            // All the work is synchronous, so the method returns a completed task.
            return Task.CompletedTask;
        }

        public void ShowProjectsScreen()
        {
            // Pops back to an existing ProjectsScreen. If none is on the stack, it clears the
            // stack and pushes a new one.
            if (!ScreensManager.Instance.TryPopToScreen<ProjectsScreen>(out _))
            {
                ScreensManager.Instance.Clear();
                ScreensManager.Instance.PushScreen<ProjectsScreen>();
            }
        }

        public void Logout()
        {
            // Pauses video downloads before logging out, then leaves only the LoginScreen.
            IoC.Get<RouteVideoManager>().PauseAllVideoDownloads();
            loginManager.Logout();
            ScreensManager.Instance.Clear();
            ScreensManager.Instance.PushScreen<LoginScreen>();
        }
    }
}
