/*
 * Backs the admin panel with app settings and remote project state taken from the IoC container,
 * plus the AR project controller it is given. A tester id change first stores the id, then loads
 * from the cloud, then loads the project by its cloud id, and maps each failing step to its own
 * result state. The GPX export and map link helpers read GPS data from the project controller's
 * scene controller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using SydenorLib.Logging;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Settings;
using UnityEngine;
using Utils;
using Utils.GpsData;

namespace Sydenor.UI.Screens.Common.AdminPanel
{
    public class AdminPanelController
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        public string TesterId => remoteProjectManager.RRCTesterFirebaseId;

        /// <summary>
        /// This is null when no project controller was passed in.
        /// </summary>
        public string CloudId => projectController == null ? null : projectController.LoadedProjectId;

        public bool GalleryToggle
        {
            // Every get reloads the settings, and every set saves through a modification callback,
            // so no value is cached here.
            get => settingsManager.Load().AdminGallery;
            set => settingsManager.Save(s => s.AdminGallery = value);
        }

        private readonly ARProjectController projectController;
        private readonly AppSettingsManager settingsManager;
        private readonly RemoteProjectsManager remoteProjectManager;

        /// <summary>
        /// Holds the source of the load in progress, so that a newer load can cancel it.
        /// </summary>
        private CancellationTokenSource loadCts;

        public AdminPanelController(ARProjectController arProjectController)
        {
            projectController = arProjectController;
            settingsManager = IoC.Get<AppSettingsManager>();
            remoteProjectManager = IoC.Get<RemoteProjectsManager>();
        }

        public async Task<TesterIdResultState> TesterIdChangedAsync(string testerFirebaseId, Action<float> progressCallback)
        {
            // The id is stored before the cloud load, which happens on the next line.
            remoteProjectManager.RRCTesterFirebaseId = testerFirebaseId;

            if (!await projectController.LoadFromCloud(progressCallback))
                return TesterIdResultState.LoadFromCloudFailed;

            var result = await LoadProjectAsync(progressCallback);
            if (!result)
                return TesterIdResultState.LoadProjectFailed;
            return TesterIdResultState.Success;
        }

        public (int exported, int failed) ExtractGpx()
        {
            return AdminGpxExtractor.ExtractGpx();
        }


        private async Task<bool> LoadProjectAsync(Action<float> progressCallback)
        {
            // A previous load still running is cancelled. Its own call then ends in the
            // cancellation catch and returns false.
            if (loadCts != null)
            {
                loadCts.Cancel();
                loadCts.Dispose();
            }
            var cts = new CancellationTokenSource();
            loadCts = cts;
            try
            {
                // CloudId is read here, after LoadFromCloud has completed.
                await projectController.Load(CloudId, false, progressCallback, loadCts.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                Log.Info("Loading project cancelled.");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Log.Error($"Loading project failed: {e.Message}");
            }
            finally
            {
                cts.Dispose();
                // The field is cleared only if it still points to this call's source. If a newer
                // load has replaced it, that load's source is left in place.
                if (loadCts == cts)
                    loadCts = null;
            }

            return false;
        }

        public string SaveGpxToFolder()
        {
            // Uses a fixed file name on the current user's desktop, and the same path is returned
            // for display.
            var exportPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/project.gpx";
            GpsUtils.SaveToGpx(
                exportPath,
                projectController.SceneController.GetGpsPoints(),
                "Route",
                "whatever"
            );
            return exportPath;
        }

        public string BuildGpxStudioUrl()
        {
            var (lat, lon) = FormatLatLon();
            var zoomLevel = 17;
            return $"https://gpx.studio/app#{zoomLevel}/{lat}/{lon}";
        }

        public string BuildGoogleMapsUrl()
        {
            var (lat, lon) = FormatLatLon();
            return $"https://www.google.com/maps/search/?api=1&query={lat},{lon}";
        }

        public string BuildMapyCzUrl()
        {
            var (lat, lon) = FormatLatLon();
            var zoomLevel = 18;

            // mapy.cz takes longitude as x and latitude as y, in both the view position and the
            // point id.
            return $"https://mapy.cz/zakladni?x={lon}&y={lat}&z={zoomLevel}&source=coor&id={lon},{lat}";
        }

        private (string lat, string lon) FormatLatLon()
        {
            GpsDataPoint target = projectController.SceneController.TargetGpsDataPoint;
            // The "0.######" format keeps up to six decimals and drops trailing zeros, and the
            // invariant culture always uses '.' as the decimal point. For example, 14.42123456
            // becomes "14.421235" and 50.0875 stays "50.0875".
            var lat = target.Latitude.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            var lon = target.Longitude.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            return (lat, lon);
        }
    }
}
