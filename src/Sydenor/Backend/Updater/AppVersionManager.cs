/*
 * Decides whether the app must or may update, and downloads and launches the installer. On
 * construction it loads and evaluates the last saved VersionUpdateInfo. CheckForUpdateAsync
 * fetches the CDN manifest, picks and validates the running platform's entry, saves fresh info and
 * recomputes IsRequiredUpdate and IsNewVersionAvailable, while CheckVersions publishes update
 * messages on the UI thread. DownloadInstaller saves UpdateInfo.Url to a local file, and
 * StartInstaller runs that file and quits. CheckInProgress and InstallerDownloadStatus keep checks
 * and downloads from overlapping.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using NLog;
using SydenorLib.Common;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Logging;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Updater.Api;
using Sydenor.Backend.Utils.DateTimeHelper;
using Sydenor.Utils;
using UnityEngine;
using Caliburn.Micro;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;

namespace Sydenor.Backend.Updater
{
    [UsedImplicitly]
    public class AppVersionManager : EventAggregatorSubscriber
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        [NotNull]
        private readonly VersionUpdateInfoDao versionUpdateInfoDao;

        /// <summary>
        /// Null when no installer file name is configured.
        /// </summary>
        private readonly string installerFileLocalPath;

        private readonly HttpRequestManager requestManager;

        [NotNull]
        private readonly ICurrentDateTimeProvider currentDateTimeProvider;

        /// <summary>
        /// Set only while a download runs, so both size properties read 0 before and after it.
        /// </summary>
        [CanBeNull]
        private DownloaderToFile installerDownloader;

        /// <summary>
        /// Returned whenever no notes match, so every such caller receives this same list instance.
        /// </summary>
        public static readonly List<string> EmptyReleaseNotes = new List<string>
        {
            "No release notes available"
        };

        private AtomicBool checkInProgressAtomic;

        [NotNull]
        public VersionUpdateInfo UpdateInfo { get; private set; }

        public bool IsUpdateInfoDownloaded => UpdateInfo != null;
        public bool IsNewVersionAvailable { get; private set; }
        public bool IsRequiredUpdate { get; private set; }
        

        public long InstallerFullFileSize => installerDownloader?.ContentLength ?? 0;

        public long InstallerDownloadedSize => installerDownloader?.DownloadedBytes ?? 0;

        public InstallerFileDownloadStatus InstallerDownloadStatus { get; private set; }

        public bool CheckInProgress
        {
            get => checkInProgressAtomic.Value;
            private set => checkInProgressAtomic.Value = value;
        }

        public AppVersionManager(
            HttpRequestManager requestManager,
            ICurrentDateTimeProvider currentDateTimeProvider,
            VersionUpdateInfoDao versionUpdateInfoDao) : base(null, true)
        {
            this.requestManager = requestManager ?? IoC.Get<HttpRequestManager>();
            this.currentDateTimeProvider = currentDateTimeProvider ?? IoC.Get<ICurrentDateTimeProvider>();
            this.versionUpdateInfoDao = versionUpdateInfoDao ?? IoC.Get<VersionUpdateInfoDao>();

            if (!AppConfig.UpdaterInstallerFileName.IsNullOrEmpty())
                installerFileLocalPath = Path.Combine(AppConfig.DataDir, AppConfig.UpdaterInstallerFileName);

            // Evaluating the stored info restores the update flags, and may publish an update
            // message, before any network check.
            UpdateInfo = versionUpdateInfoDao?.Load();
            if (UpdateInfo != null)
            {
                var result = CheckVersions(UpdateInfo, AppConfig.Version);
                IsRequiredUpdate = result.IsRequired;
                IsNewVersionAvailable = result.IsNewer;
            }
        }

        /// <summary>
        /// Returns false without checking when a check or an installer download is already running,
        /// and also when the fetch or validation fails. True means fresh info was saved, whether or
        /// not an update exists. The finally block clears CheckInProgress on every exit.
        /// </summary>
        public async Task<bool> CheckForUpdateAsync(CancellationToken token)
        {
            try
            {
                if (CheckInProgress || InstallerDownloadStatus == InstallerFileDownloadStatus.DownloadInProgress)
                    return false;

                CheckInProgress = true;
                Log.Info("Checking of possible update.");
                if (!await CheckForUpdateInternal())
                {
                    CheckInProgress = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "The check of new update has failed.");
                CheckInProgress = false;
                return false;
            }
            finally
            {
                CheckInProgress = false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing unless the download finished; otherwise it runs the installer file and
        /// quits the app with exit code 0.
        /// </summary>
        public void StartInstaller()
        {
            if (InstallerDownloadStatus != InstallerFileDownloadStatus.Downloaded)
            {
                Log.Warn("Trying to start installer when download is not finished!");
                return;
            }

            System.Diagnostics.Process.Start(installerFileLocalPath);
            Sydenor.Utils.ApplicationUtils.Quit(0);
        }

        /// <summary>
        /// Needs UpdateInfo to be set. An earlier installer is removed first when the install came
        /// from the CDN. NotModified counts as a finished download, and any other non-success
        /// status as Failed.
        /// </summary>
        public async Task DownloadInstaller()
        {
            if (InstallerDownloadStatus == InstallerFileDownloadStatus.Downloaded ||
                InstallerDownloadStatus == InstallerFileDownloadStatus.DownloadInProgress)
            {
                Log.Warn("Trying to download installer when download is already " +
                         "in progress or finished!");
                return;
            }

            TryRemoveInstaller();
            
            installerDownloader = new DownloaderToFile(UpdateInfo.Url, installerFileLocalPath)
            {
                KeepTempFile = false,
            };

            InstallerDownloadStatus = InstallerFileDownloadStatus.DownloadInProgress;
            // Status stays DownloadInProgress for the whole await, which also makes
            // CheckForUpdateAsync return false.
            var downloaderResult = await installerDownloader.DownloadAsync(QueueId.Main);
            installerDownloader = null;

            if (downloaderResult.Status == DownloaderResultStatus.Success
                || downloaderResult.Status == DownloaderResultStatus.NotModified)
            {
                InstallerDownloadStatus = InstallerFileDownloadStatus.Downloaded;
            }
            else
            {
                InstallerDownloadStatus = InstallerFileDownloadStatus.Failed;
            }
        }

        private async Task<bool> CheckForUpdateInternal()
        {
            // Stored as CdnInstallation, which later decides whether TryRemoveInstaller deletes
            // the local installer.
            var isCdnInstall = Platform.IsDesktop;

            CdnVersionInfoResult rrcVersions;
            try
            {
                var operation = new AppVersionInfoApiGatewayOperation();
                rrcVersions = await operation.SendAsync(requestManager, QueueId.ServiceRequests);
            }
            catch (Exception ex)
            {
                // Logs the wrapped inner exception when there is one, and fails without changing
                // the saved info or the flags.
                Log.Warn(ex.InnerException ?? ex, "The fetch of rrc-versions.json has failed. [Err: {Error}]", ex.Message);
                return false;
            }

            var versionInfo = ExtractVersionUpdateInfo(Platform.RuntimePlatform, rrcVersions);
            if (!IsAppVersionInfoValid(AppConfig.Version, versionInfo))
                return false;

            UpdateInfo = new VersionUpdateInfo
            {
                LatestVersion = versionInfo.LatestVersion,
                MinimalVersion = versionInfo.MinimalVersion,
                Description = ExtractReleaseNotesByLang(versionInfo.ReleaseNotes, I18n.Instance.Lang, I18n.Instance.DefaultLang),
                Url = versionInfo.InstallUrl,
                CdnInstallation = isCdnInstall,
                TimeStamp = currentDateTimeProvider.GetNow()
            };
            // Saved before comparing, so the next start can evaluate it in the constructor without
            // a network call.
            versionUpdateInfoDao.Save(UpdateInfo);

            var result = CheckVersions(UpdateInfo, AppConfig.Version);
            IsRequiredUpdate = result.IsRequired;
            IsNewVersionAvailable = result.IsNewer;
            if (IsNewVersionAvailable || IsRequiredUpdate)
                return true;

            // The app is current, so a leftover installer is no longer needed.
            TryRemoveInstaller();

            Log.Info("App is up to date version: {Version}", AppConfig.Version);
            return true;
        }

        private void TryRemoveInstaller()
        {
            // The property pattern is false for a null UpdateInfo, so nothing is deleted before
            // any info exists.
            if (UpdateInfo is {CdnInstallation: true})
            {
                FileUtils.DeleteFile(installerFileLocalPath);
                InstallerDownloadStatus = InstallerFileDownloadStatus.None;
            }
        }

        /// <summary>
        /// Minimal version takes priority over latest. With app 1.2, minimal 1.3 and latest 1.5,
        /// the result is (true, true) with UpdateRequiredMessage. With minimal 1.0, it is (false,
        /// true) with UpdateAvailableMessage. With app 1.5, it is (false, false) and nothing is
        /// sent. No message goes out while messenger is null.
        /// </summary>
        internal (bool IsRequired, bool IsNewer) CheckVersions(
            VersionUpdateInfo versionUpdateInfo, string appVersion)
        {
            if (IsNewer(versionUpdateInfo.MinimalVersion, appVersion))
            {
                messenger?.BeginPublishOnUIThread(new UpdateRequiredMessage(versionUpdateInfo));
                return (true, true);
            }

            if (IsNewer(versionUpdateInfo.LatestVersion, appVersion))
            {
                messenger?.BeginPublishOnUIThread(new UpdateAvailableMessage(versionUpdateInfo));
                return (false, true);
            }

            return (false, false);
        }

        internal CdnVersionInfo ExtractVersionUpdateInfo(RuntimePlatform platform, CdnVersionInfoResult cdnVersions)
        {
            // Editor and player builds share one entry; any other platform gives null, which
            // IsAppVersionInfoValid rejects.
            var info = platform switch
            {
                RuntimePlatform.WindowsPlayer => cdnVersions.Windows,
                RuntimePlatform.WindowsEditor => cdnVersions.Windows,
                RuntimePlatform.OSXEditor => cdnVersions.Osx,
                RuntimePlatform.OSXPlayer => cdnVersions.Osx,
                _ => null
            };

            return info;
        }

        /// <summary>
        /// With lang "de" missing and defaultLang "en" present, the English list is returned. A
        /// null or empty map, or no non-empty list in either language, gives EmptyReleaseNotes.
        /// </summary>
        internal static List<string> ExtractReleaseNotesByLang(
            IReadOnlyDictionary<string, List<string>> allNotes, string lang, string defaultLang)
        {
            if (allNotes.IsNullOrEmpty())
                return EmptyReleaseNotes;

            // first try current, then with default language
            List<string> notes = null;
            if (lang != null)
                allNotes.TryGetValue(lang, out notes);

            if (notes.IsNullOrEmpty() && defaultLang != null)
                allNotes.TryGetValue(defaultLang, out notes);

            if (notes.IsNullOrEmpty())
            {
                Log.Error("Release notes not available for [{Lang}] neither for default language in "
                          + "app-version.json", lang);
                return EmptyReleaseNotes;
            }

            return notes;
        }

        /// <summary>
        /// Accepts the entry only if it exists, the current version is known, minimal is not newer
        /// than latest, and current is not newer than latest; current equal to latest passes.
        /// </summary>
        internal bool IsAppVersionInfoValid(
            string currentAppVersion, [CanBeNull] CdnVersionInfo appVersionInfo)
        {
            var platformName = EnumUtils<RuntimePlatform>.GetDescriptionFromEnumValue(Platform.RuntimePlatform);

            if (appVersionInfo == null)
            {
                Log.Error("Update version for platform {Platform} has not been found in "
                          + "rrc-versions.json", platformName);
                return false;
            }

            if (currentAppVersion == null)
            {
                Log.Error("Update check not possible, current app version not provided");
                return false;
            }

            if (IsNewer(appVersionInfo.MinimalVersion, appVersionInfo.LatestVersion))
            {
                Log.Error("Mismatch of minimal and latest version for platform {Platform} in "
                          + "rrc-versions.json", platformName);
                return false;
            }

            if (IsNewer(currentAppVersion, appVersionInfo.LatestVersion))
            {
                Log.Warn("The current version is higher then latest version for platform {Platform} in "
                         + "rrc-versions.json", platformName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Strictly greater with all parts counted, so "1.0.0" is newer than "1.0", but "1.0" is
        /// not newer than itself.
        /// </summary>
        private static bool IsNewer(string first, string second)
        {
            return VersionComparer.Compare(first, second, true) > 0;
        }
    }
}
