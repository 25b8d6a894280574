/*
 * Drives the lighting edit screen. On init it sets which scene helpers are shown, resolves a time
 * zone from the current GPS point, and loads the first video's GPS file. It then pushes the video,
 * distance, playback and undo state into the screen. RegisterCallbacks wires scene and lighting
 * controller events to screen updates, and UnregisterCallbacks removes them. CalculateSun turns a
 * local date into UTC with the resolved zone, computes the sun's position at the current GPS
 * point, and adjusts the azimuth through the lighting controller.
 */
using System;
using Caliburn.Micro;
using GeoTimeZone;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Model;
using Sydenor.TransformationTools;
using Sydenor.UI.Screens.Common;
using Sydenor.Utils.GpsData;
using Sydenor.Utils.Utils;
using TimeZoneConverter;
using UnityEngine;

namespace Sydenor.UI.Screens.Lighting
{
	public class LightingScreenController : EditRouteScreenControllerBase
	{
		private readonly LightingScreen screen;
		/// <summary>
		/// Set in InitTimeAndGpsData; CalculateSun depends on it, so it is only usable after
		/// InitScreen has run.
		/// </summary>
		private TimeZoneInfo timeZone;
		private readonly ProjectsManager localProjectManager;
		/// <summary>
		/// Stays null when there is no project, no video file or no GPS path. If loading throws, it
		/// still holds the new object, possibly with no points.
		/// </summary>
		private LocalProjectGpsFileData videoGpsData;

		public ARLightingController LightingController => ProjectController.LightingController;

		/// <summary>
		/// Holds the local date from the last CalculateSun call, before UTC conversion; null until
		/// the first call.
		/// </summary>
		public DateTime? LastLocalDate { get; private set; }

		public LightingScreenController(LightingScreen screen) : base(screen)
		{
			this.screen = screen;
			localProjectManager = IoC.Get<ProjectsManager>();
		}

		public void PropagateShadowMode(bool value) => LightingController.ShadowMode = value;

		public override void Undo() => LightingController.Undo();

		public override void Redo() => LightingController.Redo();

		protected override void InitScreen()
		{
			base.InitScreen();

			UpdateDisplayOptions();

			// Must come before anything that calls CalculateSun, because it assigns timeZone.
			InitTimeAndGpsData();

			screen.SetVideo(SceneController.TargetTexture);
			screen.SetRouteDistance(SceneController.TotalDistance);
			screen.UpdatePlaybackSpeed(ScenePositionController.PlaybackSpeed, ScenePositionController.RelativePlaybackSpeed);
			screen.CurrentDistanceChanged(ScenePositionController.TargetDistance, ScenePositionController.IsPlaying);
			screen.UpdateTimelinePoints();

			screen.AttachARManipulator(LightingController.ARInputHandler);

			screen.UpdateHistoryControl(LightingController.CanUndo(), LightingController.CanRedo());

			ObjectOutlineController.Clear();
			screen.HideFullScreenLoading();
		}

		public override void UpdateDisplayOptions()
		{
			base.UpdateDisplayOptions();
			SceneController.SetDistanceVisibilityHelperActive(false);
			SceneController.SetEditDistanceHelperActive(true);
			SceneController.SetWidthHelpersActive(false);
			SceneController.SetLaneRidersHelperActive(false);
			SceneController.SetLightHelpersActive(true);
			SceneController.SetTrajectoryVisualizationActive(false, false, true, true);
			SceneController.SetRiderHelperActive(true);
			SceneController.SetSoundsActive(false);
		}

		public bool TryGetTimeFromVideoGps(out DateTime time)
		{
			time = default;

			if (videoGpsData == null || videoGpsData.Points.Count == 0)
				return false;

			// Adds the current point's offset to the first recorded timestamp. For example, a
			// first point at 10:00:00 and a RelativeTime of 90 gives 10:01:30.
			time = videoGpsData.Points[0].Time.Add(TimeSpan.FromSeconds(SceneController.TargetGpsDataPoint.RelativeTime));
			return true;
		}

		public (float azimuth, float elevation) CalculateSun(DateTime date)
		{
			LastLocalDate = date;
			// The date is read as wall-clock time in the route's zone. A Local or Utc Kind that
			// does not match timeZone makes this conversion throw.
			date = TimeZoneInfo.ConvertTimeToUtc(date, timeZone);

			GpsDataPoint p = SceneController.TargetGpsDataPoint;
			(double azimuth, double elevation) = SunPosition.GetAzEl(p.Latitude, p.Longitude,
				date);
			// Only the azimuth is compensated; the elevation is returned unchanged.
			azimuth = LightingController.CompensateAzimuth((float)azimuth);
			return ((float)azimuth, (float)elevation);
		}

		protected override void RegisterCallbacks()
		{
			base.RegisterCallbacks();

			ScenePositionController.PlayStateChanged += screen.PlayModeUpdate;
			ScenePositionController.TargetDistanceChanged += screen.CurrentDistanceChanged;
			ScenePositionController.PlaybackSpeedChanged += OnPlaybackSpeedChanged;

			LightingController.PointsChanged += screen.UpdateKeyframes;
			LightingController.PointerManipulation += screen.UpdateCursor;
			LightingController.HistoryChanged += OnHistoryChanged;

			if (screen.AdminView != null)
				screen.AdminView.NorthDebugToolsChanged += screen.UpdateCompassDebugView;
		}

		protected override void UnregisterCallbacks()
		{
			base.UnregisterCallbacks();

			// The null checks let unregistering continue when a controller is absent.
			if (ScenePositionController != null)
			{
				ScenePositionController.PlayStateChanged -= screen.PlayModeUpdate;
				ScenePositionController.TargetDistanceChanged -= screen.CurrentDistanceChanged;
				ScenePositionController.PlaybackSpeedChanged -= OnPlaybackSpeedChanged;
			}

			if (LightingController != null)
			{
				LightingController.PointsChanged -= screen.UpdateKeyframes;
				LightingController.PointerManipulation -= screen.UpdateCursor;
				LightingController.HistoryChanged -= OnHistoryChanged;
			}

			if (screen.AdminView != null)
				screen.AdminView.NorthDebugToolsChanged -= screen.UpdateCompassDebugView;
		}

		private void OnPlaybackSpeedChanged(float speed)
		{
			screen.UpdatePlaybackSpeed(speed);
		}

		private void OnHistoryChanged()
		{
			// A history step can change keyframes as well as undo and redo availability, so both
			// are refreshed.
			screen.UpdateKeyframes();
			screen.UpdateHistoryControl(LightingController.CanUndo(), LightingController.CanRedo());
		}

		private void InitTimeAndGpsData()
		{
			// Prepare time zone

			GpsDataPoint p = SceneController.TargetGpsDataPoint;
			// The zone comes from the position when the screen opens and is not recomputed as
			// playback moves.
			timeZone = GetTimeZone(p.Latitude, p.Longitude);

			// Find GPS file with time

			LocalProjectData projectData = localProjectManager.FindByCloudId(ProjectController.CloudId);
			if (projectData == null || projectData.VideoFiles.Count == 0)
				return;

			// Only the first video file's GPS track is used.
			string gpsFilePath = localProjectManager.GetGpsFilePath(projectData.Id, projectData.VideoFiles[0].GpsFileName);
			if (string.IsNullOrEmpty(gpsFilePath))
				return;

			videoGpsData = new LocalProjectGpsFileData();
			// Load errors are swallowed. TryGetTimeFromVideoGps then reports no time if no points
			// were loaded.
			try
			{
				videoGpsData.LoadGpsFileData(gpsFilePath);
			}
			catch (Exception)
			{
			}
		}

		private static TimeZoneInfo GetTimeZone(double latitudeDeg, double longitudeDeg)
		{
			// TimeZoneLookup returns an IANA zone id, which TZConvert maps to a TimeZoneInfo on
			// the current platform.
			return TZConvert.GetTimeZoneInfo(TimeZoneLookup.GetTimeZone(latitudeDeg, longitudeDeg).Result);
		}
	}
}
