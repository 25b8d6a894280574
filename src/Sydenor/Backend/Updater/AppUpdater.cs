/*
 * Runs the app update as at most one background task at a time. UpdateApp starts UpdateAppAsync
 * unless an earlier run is unfinished. That run asks the AppVersionManager from the IoC container
 * to download the installer, and starts the installer when the status is Downloaded. Any other
 * status, or an exception, is logged and reported through the action given to Init, so Init should
 * be called before UpdateApp.
 */
using System;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.Backend.Updater
{
    /// <summary>
    /// Downloads the installer of the latest version (the <c>install_url</c> of <c>rrc/rrc-versions.json</c>)
    /// and starts it; the app quits then. Calls the failure action when the download or the start fails.
    /// </summary>
    public class AppUpdater : MonoBehaviour
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private Action onDownloadInstallerFailed;
        private Task updateTask;

        public void Init(Action onDownloadInstallerFailed)
        {
            this.onDownloadInstallerFailed = onDownloadInstallerFailed;
        }

        public void UpdateApp()
        {
            // A call during a running update is ignored, while a completed, faulted or cancelled
            // task lets a new run start.
            if (updateTask != null && !updateTask.IsCompleted)
            {
                return;
            }

            updateTask = UpdateAppAsync();
            updateTask.AsyncCall();
        }

        private async Task UpdateAppAsync()
        {
            var versionManager = IoC.Get<AppVersionManager>();
            try
            {
                await versionManager.DownloadInstaller();
                if (versionManager.InstallerDownloadStatus == InstallerFileDownloadStatus.Downloaded)
                {
                    versionManager.StartInstaller();
                    // Returning here skips the failure action.
                    return;
                }

                Log.Warn("Installer download failed [Status: {Status}]", versionManager.InstallerDownloadStatus);
            }
            catch (Exception e)
            {
                Log.Error(e, "App update failed: {Message}", e.Message);
            }

            // Without an earlier Init call this action is null and the failure goes unreported.
            onDownloadInstallerFailed?.Invoke();
        }
    }
}
