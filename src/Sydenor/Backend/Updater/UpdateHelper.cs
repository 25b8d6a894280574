/*
 * Runs one-time migration work when the app version differs from the one recorded at the last run.
 * CheckAppVersionChanged compares the current version (a configured fake or the build version)
 * with the stored one, calls OnAppVersionChanged, then records the current version in app
 * settings. Versions before 1.0.4 also get their data moved from the old folder name to the new
 * one.
 */
using System;
using NLog;
using Sydenor.Backend.Logging;
using Sydenor.Backend.Updater;
using Sydenor.Backend.PlatformSpecific;
using Sydenor.Backend.Settings;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using Caliburn.Micro;
using System.IO;

namespace Sydenor.Backend.Updater
{
    public static class UpdateHelper
    {
        /// <summary>
        /// Used when no version was stored, so a first run counts as a change and, since 0 is below
        /// 1.0.4, also runs the rename step.
        /// </summary>
        private const string DefaultOldVersion = "0";
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static void CheckAppVersionChanged()
        {
            var (currentVersion, lastRunVersion) = GetVersions();
            if (VersionComparer.Compare(currentVersion, lastRunVersion) != 0)
            {
                try
                {
                    OnAppVersionChanged(currentVersion, lastRunVersion);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error updating version for app from {LastRunVersion} to {CurrentVersion}: " +
                                  "{Message}", lastRunVersion, currentVersion, ex.Message);
                }

                // Saved even when the handler throws, so a failing migration is not retried on the
                // next start.
                IoC.Get<AppSettingsManager>().Save(s => s.AppVersion = currentVersion);
            }
        }

        private static void OnAppVersionChanged(string newVersion, string oldVersion)
        {
            
            Log.Info("App version changed from {OldVersion} to {NewVersion}", oldVersion, newVersion);

            // A stored 1.0.3 compares below 1.0.4 and triggers the rename; equal or later versions
            // skip it.
            if (VersionComparer.Compare(oldVersion, "1.0.4") < 0)
                TryHandleAppRename();

            LogOnceExtension.ClearApp();
        }

        /// <summary>
        /// Same logging pattern for a per-user change, calling ClearUser instead of ClearApp.
        /// </summary>
        private static void OnAppVersionChangedForUser(string newVersion, string oldVersion)
        {
            Log.Info("App version changed for user from {OldVersion} to {NewVersion}", oldVersion, newVersion);
            LogOnceExtension.ClearUser();
        }

        private static (string currentVersion, string lastRunVersion) GetVersions()
        {
            var currentVersion = GetCurrentVersion();
            var lastRunVersion = GetLastRunVersion();

            return (currentVersion, lastRunVersion);
        }

        private static string GetCurrentVersion()
        {
            // A configured fake version, when set, replaces the build version.
            return AppConfig.FakeCurrentVersion ?? IoC.Get<PlatformMethods>().GetApplicationVersionWithBuild();
        }

        private static string GetLastRunVersion()
        {
            // Falls back from the fake value to the stored setting, then to DefaultOldVersion.
            return AppConfig.FakeLastRunVersion ?? IoC.Get<AppSettingsManager>().Load().AppVersion ?? DefaultOldVersion;
        }

        /// <summary>
        /// Each of the three moves has its own try block, so one failure does not stop the others.
        /// A move happens only when the old path exists and the new one does not, so existing data
        /// is never overwritten.
        /// </summary>
        private static void TryHandleAppRename()
        {
            Log.Info("Handling app rename...");

            var dataDir = BuildConfig.GetInstance().ApplicationDataPath;

            try
            {
                var videosNewPath = Path.Combine(AppConfig.DataDir, "videos");
                // The old path is the new path with the folder name swapped for the pre-rename
                // name.
                var videosOldPath = videosNewPath.Replace("SYDENOR Route Creator", "SydenorRouteCreator");
                if (Directory.Exists(videosOldPath) && !Directory.Exists(videosNewPath))
                {
                    Log.Info("Moving videos from {OldPath} to {NewPath}", videosOldPath, videosNewPath);
                    Directory.Move(videosOldPath, videosNewPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving videos folder: {Message}", ex.Message);
            }

            try
            {
                var usersNewPath = Path.Combine(AppConfig.DataDir, "users");
                var usersOldPath = usersNewPath.Replace("SYDENOR Route Creator", "SydenorRouteCreator");
                if (Directory.Exists(usersOldPath) && !Directory.Exists(usersNewPath))
                {
                    Log.Info("Moving users from {OldPath} to {NewPath}", usersOldPath, usersNewPath);
                    Directory.Move(usersOldPath, usersNewPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving users folder: {Message}", ex.Message);
            }

            try
            {
                // Unlike the two folders, this file lives under the build config's application
                // data path rather than AppConfig.DataDir.
                var remotesDummyNewPath = Path.Combine(dataDir, "remotes.dummy");
                var remotesDummyOldPath = remotesDummyNewPath.Replace("SYDENOR Route Creator", "SydenorRouteCreator");
                if (File.Exists(remotesDummyOldPath) && !File.Exists(remotesDummyNewPath))
                {
                    Log.Info("Moving remotes dummy from {OldPath} to {NewPath}", remotesDummyOldPath, remotesDummyNewPath);
                    File.Move(remotesDummyOldPath, remotesDummyNewPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving remotes.dummy file: {Message}", ex.Message);
            }
        }
    }
}
