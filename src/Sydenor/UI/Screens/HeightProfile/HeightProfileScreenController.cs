/*
 * Edits a route's altitude profile. The controller keeps an editable copy of the route's
 * simplified altitude points and a set of reference profiles: the original, additional altitudes
 * and imported files. Flatten, Smooth, Clamp and Move change altitudes in place in the editable
 * copy, but only inside the distance region held by PointRoi. Each edit except Smooth records
 * index/from/to triples in an undo history. OnPointsChanged then refreshes the screen and pushes
 * the altitudes to the project controller. Selected points flagged as locked split the region into
 * intervals or narrow its range. InitScreen must run first, because it builds the reference cache,
 * the region and the history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Project.Model;
using Sydenor.UI.Screens.Common;
using SydenorLib.Maths;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using UnityEngine;
using Utils;
using Utils.GpsData;
using static Utils.GpsData.GpsSyncUtils;

namespace Sydenor.UI.Screens.HeightProfile
{
	/// <summary>
	/// Screen controller for the height-profile editor, layered on the shared route-editing
	/// controller base.
	/// </summary>
	public class HeightProfileScreenController : EditRouteScreenControllerBase
	{
		/// <summary>
		/// Line width passed to the 3D trajectory visualisation that UpdateTrajectoryVisualisation
		/// enables.
		/// </summary>
		private const float TrajectoryLineWidth = 0.2f;

		/// <summary>
		/// Outcomes of ImportGpsProfile: SameName when the file name is already a profile name,
		/// CannotImportFile when loading throws, TooLoosePath when conversion or mapping yields no
		/// points.
		/// </summary>
		[UsedImplicitly]
		public enum GpsImportResult
		{
			Success,
			CannotImportFile,
			SameName,
			TooLoosePath
		}

		/// <summary>
		/// Key of the base profile built from the original GPS data; also the fallback clamp target
		/// whenever the chosen target is hidden or removed.
		/// </summary>
		public const string DefaultProfile = "Original";

		/// <summary>
		/// Static, so it outlives controller instances; InitScreen rebuilds it only when the loaded
		/// project id differs from cachedDataProjectID. Each value pairs a profile with its
		/// visibility flag.
		/// </summary>
		private static Dictionary<string, (HeightProfileHelper, bool visible)> optionalPointLines;

		private static string cachedDataProjectID;

		private HeightProfileScreen screen;

		/// <summary>
		/// Undo/redo over modifiedPointLine; created in InitScreen, so RegisterCallbacks and
		/// UnregisterCallbacks need InitScreen to have run.
		/// </summary>
		private History<HeightProfileHelper> history;

		public HeightProfileScreenController(HeightProfileScreen screen) : base(screen)
		{
			this.screen = screen;
		}

		/// <summary>
		/// Needs InitScreen to have filled optionalPointLines, which always adds this key.
		/// </summary>
		public HeightProfileHelper OriginalPoints => optionalPointLines[DefaultProfile].Item1;

		public HeightProfileHelper ModifiedPoints => modifiedPointLine;

		public Dictionary<string, (HeightProfileHelper profileHelper, bool visible)>
			AdditionalAltitudes => optionalPointLines;

		/// <summary>
		/// Editable profile rebuilt from the modified GPS data on each InitScreen; all edit tools
		/// write into its ProfilePointData list.
		/// </summary>
		private HeightProfileHelper modifiedPointLine;

		/// <summary>
		/// Maps a point index to its lock flag. Only locked entries act as interval breaks in
		/// Flatten and Smooth and as range limits in RestrictSelection.
		/// </summary>
		private readonly Dictionary<int, bool> selectedPoints = new Dictionary<int, bool>();

		private PointRoi selectedPointRegion;

		public PointRoi Roi => selectedPointRegion;

		/// <summary>
		/// One layer per smoothing pass, mapping point index to its altitude before and after that
		/// pass, plus its distance. Layers let a negative mouse step roll passes back, and
		/// ResetSmoothRevertHistory turns them into one undo step.
		/// </summary>
		private readonly List<Dictionary<int, (float original, float modified, float distance)>>
			smoothRevertHistory =
				new List<Dictionary<int, (float original, float modified, float distance)>>();

		/// <summary>
		/// Name of the reference profile that Clamp pulls altitudes toward.
		/// </summary>
		private string currentClampToolTarget = DefaultProfile;

		public string CurrentClampToolTarget
		{
			get => currentClampToolTarget;
			set
			{
				currentClampToolTarget = value;
				// The value is stored even when there is no screen; only the refresh is skipped.
				if (screen == null) return;
				screen.RefreshTools();
				screen.UpdateKeyframes();
			}
		}

		public HeightProfileScreen Screen => screen;

		public void SetVisibility(string profileName, bool visibility)
		{
			// Does nothing for unknown names or when the visibility is unchanged. Hiding the
			// current clamp target sends the target back to the default profile.
			if (AdditionalAltitudes.ContainsKey(profileName) && AdditionalAltitudes[profileName].visible != visibility)
			{
				AdditionalAltitudes[profileName] =
					(AdditionalAltitudes[profileName].Item1, visibility);
				if (profileName == CurrentClampToolTarget && !visibility) CurrentClampToolTarget = DefaultProfile;
				screen.UpdateKeyframes();
				Analytics.SendHeightProfileShowInteractionEventAsync(profileName, visibility).AsyncCall();
			}
		}

		public void AddPointToSelection(int index, bool add, bool locked = false)
		{
			// Re-adding an index overwrites its lock flag.
			if (add)
				selectedPoints[index] = locked;
			else
				selectedPoints.Remove(index);
			screen.UpdateKeyframes();
		}

		public void TogglePointLock(int index)
		{
			// An index not in the selection is ignored, but the keyframes are still refreshed.
			if (selectedPoints.ContainsKey(index)) selectedPoints[index] = !selectedPoints[index];
			screen.UpdateKeyframes();
		}

		public (SimplifiedGpsDataPoint, int, bool)[] GetSelectedPoints()
		{
			// Each tuple holds the modified point, its index and its lock flag.
			return selectedPoints.Select(x => (modifiedPointLine.ProfilePointData[x.Key], x.Key, x.Value)).ToArray();
		}

		/// <summary>
		/// Restores original altitudes by index wherever they differ from the modified ones. All
		/// restored points go into one history step, and nothing is recorded when no point changed.
		/// </summary>
		public void ResetRoute()
		{
			var originalPoints = OriginalPoints.ProfilePointData;
			var change = new List<(int index, float from, float to)>();
			for (var i = 0; i < originalPoints.Count; i++)
			{
				var op = originalPoints[i];
				var mp = modifiedPointLine.ProfilePointData[i];
				if (op.Altitude != mp.Altitude)
				{
					change.Add((i, mp.Altitude, op.Altitude));
					// Copies the whole original point, not only its altitude.
					modifiedPointLine.ProfilePointData[i] = originalPoints[i];
				}
			}

			if (change.Count == 0)
				return;

			// Passes the same seal flag that Flatten exposes as sealHistory.
			history.Record(new HistoryPointModifyStep(change), true);
			OnPointsChanged();
			Analytics.SendHeightProfileResetInteractionEventAsync().AsyncCall();
		}

		/// <summary>
		/// Needs a valid region with at least three points. Within each interval between locked
		/// points, the interval's end points stay fixed and the inner points move toward a target
		/// line. amount, clamped to [-10, 1], blends toward that target: altitude 100, target 90,
		/// amount 0.5 gives da -10 and new altitude 95. Negative amounts push points away from the
		/// target.
		/// </summary>
		public void Flatten(float amount, bool smoothEdges = true, bool sealHistory = false)
		{
			if (!Roi.Valid || Roi.SelectedPointCount < 3)
				return;

			amount = Mathf.Clamp(amount, -10f, 1f);
			var intervals = Roi.SelectedPointIndicesIntervals(selectedPoints.Where(x => x.Value).Select(x => x.Key));
			var points = modifiedPointLine.ProfilePointData;
			var change = new List<(int index, float from, float to)>();
			for (var i = 0; i < intervals.Length; i++)
			{
				var interval = intervals[i];
				var prevInterval = i > 0 ? intervals[i - 1] : null;
				var nextInterval = i < intervals.Length - 1 ? intervals[i + 1] : null;
				// At a joint between intervals, the slope is the mean of both intervals' inclines,
				// so neighbouring intervals meet at a shared slope. At the region's outer ends
				// each interval uses its own incline.
				var prevInc = prevInterval != null ? (prevInterval.Incline + interval.Incline) / 2 : interval.Incline;
				var nextInc = nextInterval != null ? (nextInterval.Incline + interval.Incline) / 2 : interval.Incline;

				for (var j = 1; j < interval.Indices.Length - 1; j++)
				{
					var index = interval.Indices[j];
					var point = points[index];
					var altitude = interval.RelaxedAltitude(index);
					// With several intervals, a0 follows the start slope forward and a1 follows
					// the end slope back, and SmoothStep blends them by position. For example,
					// take ends at distance 0 (altitude 100) and 100 (altitude 120), prevInc 0.1,
					// nextInc 0.3, and position 0.5. Then a0 = 105, a1 = 120 - 15 = 105, and the
					// target is 105.
					if (smoothEdges && (prevInterval != null || nextInterval != null))
					{
						var relativePosition = interval.RelativePosition(index);
						var a0 = interval.FirstPoint.Altitude + prevInc * relativePosition * interval.Length;
						var a1 = interval.LastPoint.Altitude - nextInc * (1f - relativePosition) * interval.Length;
						altitude = Mathf.SmoothStep(a0, a1, relativePosition);
					}

					var da = altitude - point.Altitude;
					var newAlt = point.Altitude + da * amount;
					change.Add((index, point.Altitude, newAlt));
					// The new point carries only altitude and distance.
					points[index] = new SimplifiedGpsDataPoint { Altitude = newAlt, Distance = point.Distance };
				}
			}

			history.Record(new HistoryPointModifyStep(change), sealHistory);
			OnPointsChanged();
		}

		public void ResetSmoothRevertHistory()
		{
			if (smoothRevertHistory.Any())
			{
				var revertSmooth = new List<(int index, float from, float to)>();
				// Collapses every smoothing pass into one step, running from each point's altitude
				// before the first layer to its altitude after the last. Three passes taking point
				// 5 from 100 to 98, 97 and 96.5 are recorded as 100 → 96.5. Clearing the layers
				// afterwards stops later negative steps from going back past this point.
				foreach (var pair in smoothRevertHistory[0]) revertSmooth.Add((pair.Key, pair.Value.original, smoothRevertHistory[smoothRevertHistory.Count - 1][pair.Key].modified));
				history.Record(new HistoryPointModifyStep(revertSmooth));
				smoothRevertHistory.Clear();
			}
		}

		public void Smooth(int windowSize, float mouseStep)
		{
			// A positive mouseStep runs ceil(mouseStep * 20) moving-average passes; a negative one
			// rolls passes back. Neither writes to history; ResetSmoothRevertHistory records the
			// net change.
			if (!Roi.Valid || Roi.SelectedPointCount < 3 || windowSize < 1 || mouseStep == 0.0f) return;

			var selectedIntervals = Roi.SelectedPointIndicesIntervals(selectedPoints.Where(x => x.Value).Select(x => x.Key));
			var points = modifiedPointLine.ProfilePointData;

			if (mouseStep < 0)
				// Revert redo of smoothing history
			{
				if (smoothRevertHistory.Count == 0) return;

				// mouseStep -0.12 gives ceil(2.4) = 3 layers, capped at the number stored.
				var revertSmoothCount = (int)Mathf.Ceil(-mouseStep * 20);
				if (smoothRevertHistory.Count < revertSmoothCount)
					revertSmoothCount = smoothRevertHistory.Count;
				var revert = smoothRevertHistory.GetRange(smoothRevertHistory.Count - revertSmoothCount,
					revertSmoothCount);
				smoothRevertHistory.RemoveRange(smoothRevertHistory.Count - revertSmoothCount, revertSmoothCount);
				// The earliest removed layer holds altitudes from before every removed pass, so
				// restoring its originals undoes them all. Points that only later layers touched
				// are not restored.
				revert[0].ForEach(a =>
				{
					points[a.Key] = new SimplifiedGpsDataPoint { Altitude = a.Value.original, Distance = a.Value.distance };
				});
			}
			else // Perform smoothing
			{
				// mouseStep 0.07 gives ceil(1.4) = 2 passes.
				var repeatCount = (int)Mathf.Ceil(mouseStep * 20);

				for (var k = 0; k < repeatCount; k++)
				{
					var newLayer = new Dictionary<int, (float original, float modified, float distance)>();
					foreach (var interval in selectedIntervals)
					{
						// Taper length at the route ends: 0.5% of the point count, rounded up. For
						// 1000 points it is 5.
						var pointCountThreshold = (int)Mathf.Ceil(points.Count * 0.005f);
						for (var j = 0; j < interval.Indices.Length; j++)
						{
							var index = interval.Indices[j];
							var p = points[index];
							var total = 0f;
							var count = 0;
							// Averages 2 * windowSize + 1 samples. Indices past either end are
							// clamped to the first or last point, so the end values repeat.
							for (var i = -windowSize; i <= windowSize; i++)
							{
								var taken = index + i;
								if (taken < 0) taken = 0;

								if (taken >= points.Count) taken = points.Count - 1;

								// Points already rewritten earlier in this pass are read again, so
								// each pass smooths in place rather than from a snapshot.
								total += points[taken].Altitude;
								count++;
							}

							var newAltitude = count != 0 ? total / count : p.Altitude;
							// When the interval starts at the route's first point, the smoothed
							// value is blended in over the first threshold points. With a
							// threshold of 5, j = 2 gets 0.4 of the smoothed value. At the route
							// end the weight is (Length - j) / threshold, so the last point gets
							// 1/threshold.
							if (interval.Indices[0] == 0)
							{
								var relIndex = (float)j / pointCountThreshold;
								if (relIndex <= 1)
									newAltitude = Mathf.Lerp(p.Altitude, newAltitude, relIndex);
							}
							else if (interval.Indices[interval.Indices.Length - 1] == points.Count() - 1)
							{
								var relIndex = (float)(interval.Indices.Length - j) / pointCountThreshold;
								if (relIndex <= 1)
									newAltitude = Mathf.Lerp(p.Altitude, newAltitude, relIndex);
							}

							// Stores this pass's starting altitude, so reverting layers rebuilds
							// earlier states.
							newLayer[index] = (p.Altitude, newAltitude, p.Distance);
							points[index] = new SimplifiedGpsDataPoint
								{ Altitude = newAltitude, Distance = p.Distance };
						}
					}

					smoothRevertHistory.Add(newLayer);
				}
			}

			// Updates the screen and the project without recording history.
			OnPointsChanged();
		}

		/// <summary>
		/// Pulls region points toward the CurrentClampToolTarget profile at the same index,
		/// weighted by a falloff that peaks at the pointer point index. With amount 1 and weight
		/// 0.5, altitude 100 against a target of 90 becomes 95. amount is clamped to [-10, 1].
		/// </summary>
		public void Clamp(float amount, int index, float falloff)
		{
			if (index < 0 || index >= modifiedPointLine.ProfilePointData.Count)
				return;

			var p = modifiedPointLine.ProfilePointData[index];
			if (!Roi.IsInRange(p.Distance))
				return;

			var selectedIndices = Roi.SelectedPointIndices;
			var points = modifiedPointLine.ProfilePointData;
			var leftPoint = points[selectedIndices.First()];
			var rightPoint = points[selectedIndices.Last()];
			// Locked points between the region edges and the pointer can shrink the range and the
			// indices edited.
			RestrictSelection(p, ref leftPoint, ref rightPoint, ref selectedIndices);

			amount = Mathf.Clamp(amount, -10f, 1f);
			Roi.SelectedPointIndicesIntervals(selectedPoints.Where(x => x.Value).Select(x => x.Key));
			var change = new List<(int index, float from, float to)>();
			// The pointer's 0..1 position across the (narrowed) range becomes the peak of the
			// falloff curve.
			var halfPoint = VTMath.InverseLerp(leftPoint.Distance, rightPoint.Distance, p.Distance);
			// When the range reaches the route's last point and the screen reports the pointer
			// near the end, points past the peak get full weight. The start edge is handled the
			// same way by shouldFalloffRight.
			var shouldFalloffLeft = selectedIndices.Last() != modifiedPointLine.ProfilePointData.Count - 1 ||
									!screen.IsCloseToEnd(p.Distance);
			var shouldFalloffRight = selectedIndices.First() != 0 || !screen.IsCloseToStart(p.Distance);

			foreach (var i in selectedIndices)
			{
				var sp = points[i];
				// At the route edges the bounds are stretched past the route. With the left point
				// at 0, the right point at 100 and the pointer at 30, the lower bound becomes -70.
				// A point at distance 0 then maps to 70/170 ≈ 0.41 instead of 0.
				var relativeIndex =
					VTMath.InverseLerp(leftPoint.Distance == 0
							? (p.Distance - rightPoint.Distance)
							: leftPoint.Distance,
						Math.Abs(rightPoint.Distance - points.Last().Distance) < 0.01f
							? (rightPoint.Distance + p.Distance - leftPoint.Distance)
							: rightPoint.Distance,
						sp.Distance);
				var f = GetFalloffCoeficient(relativeIndex, falloff, halfPoint);

				if (relativeIndex > halfPoint && !shouldFalloffLeft) f = 1;

				if (relativeIndex < halfPoint && !shouldFalloffRight) f = 1;

				// Reads the target profile by the same index, so it depends on every profile
				// having the modified profile's point count.
				var da = optionalPointLines[CurrentClampToolTarget].Item1.ProfilePointData[i].Altitude - sp.Altitude;
				var newAlt = sp.Altitude + da * amount * f;
				change.Add((i, sp.Altitude, newAlt));
				points[i] = new SimplifiedGpsDataPoint { Altitude = newAlt, Distance = sp.Distance };
			}

			// Not sealed here; EndPointManipulation seals it when the drag ends.
			history.Record(new HistoryPointModifyStep(change));
			OnPointsChanged();
		}

		/// <summary>
		/// Sets the pointer point to altitude and shifts the other points in the range by the same
		/// delta scaled by falloff. With p at 100 and altitude 110, a point weighted 0.25 rises by
		/// 2.5.
		/// </summary>
		public void Move(int index, float altitude, float falloff)
		{
			if (index < 0 || index >= modifiedPointLine.ProfilePointData.Count)
				return;

			var p = modifiedPointLine.ProfilePointData[index];
			if (!Roi.IsInRange(p.Distance))
				return;

			var da = altitude - p.Altitude;
			var selectedIndices = Roi.SelectedPointIndices;
			var points = modifiedPointLine.ProfilePointData;
			var leftPoint = points[selectedIndices.First()];
			var rightPoint = points[selectedIndices.Last()];
			RestrictSelection(p, ref leftPoint, ref rightPoint, ref selectedIndices);
			var change = new List<(int index, float from, float to)>();
			var halfPoint = VTMath.InverseLerp(leftPoint.Distance, rightPoint.Distance, p.Distance);
			var shouldFalloffLeft = selectedIndices.Last() != modifiedPointLine.ProfilePointData.Count - 1 ||
									!screen.IsCloseToEnd(p.Distance);
			var shouldFalloffRight = selectedIndices.First() != 0 || !screen.IsCloseToStart(p.Distance);

			foreach (var i in selectedIndices)
			{
				var sp = points[i];
				var relativeIndex =
					VTMath.InverseLerp(leftPoint.Distance == 0
							? (p.Distance - rightPoint.Distance)
							: leftPoint.Distance,
						Math.Abs(rightPoint.Distance - points.Last().Distance) < 0.01f
							? (rightPoint.Distance + p.Distance - leftPoint.Distance)
							: rightPoint.Distance,
						sp.Distance);
				var f = GetFalloffCoeficient(relativeIndex, falloff, halfPoint);

				if (relativeIndex > halfPoint && !shouldFalloffLeft) f = 1;

				if (relativeIndex < halfPoint && !shouldFalloffRight) f = 1;

				var newAlt = Mathf.Lerp(sp.Altitude, sp.Altitude + da, f);
				change.Add((i, sp.Altitude, newAlt));
				points[i] = new SimplifiedGpsDataPoint { Altitude = newAlt, Distance = sp.Distance };
			}

			history.Record(new HistoryPointModifyStep(change));
			OnPointsChanged();
		}

		public void EndPointManipulation()
		{
			// Closes the step that the repeated Clamp or Move calls of one drag have been
			// recording.
			history.SealLastStep();
		}

		/// <summary>
		/// Returns 1 in the middle and ramps through SmoothStep toward each end. The left ramp
		/// spans falloff * midpoint and the right ramp falloff * (1 - midpoint). With falloff 1 the
		/// ramps meet at the midpoint. With falloff 0 both widths are 0 and any t in [0, 1] returns
		/// 1.
		/// </summary>
		public float GetFalloffCoeficient(float t, float falloff, float midpoint = 0.5f)
		{
			var left = falloff * midpoint;
			var right = falloff * (1f - midpoint);
			if (t < left)
				return VTMath.SmoothStep(t / left);
			if (t > 1 - right)
				return VTMath.SmoothStep((1 - t) / right);

			return 1f;
		}

		/// <summary>
		/// Locked selected points between the left edge and the centre, or between the centre and
		/// the right edge, become new range ends, and the indices are trimmed to that side. Each
		/// accepted point tightens the bound that later ones are tested against, so the locked
		/// point nearest the centre wins on each side. Points within 15 timeline units of the
		/// centre are ignored.
		/// </summary>
		private void RestrictSelection(SimplifiedGpsDataPoint centerPoint, ref SimplifiedGpsDataPoint left,
			ref SimplifiedGpsDataPoint right, ref int[] selectedIndices)
		{
			var originalLeftDist = left.Distance;
			var originalRightDist = right.Distance;
			var lockedNearPoints = GetSelectedPoints().Where(x =>
					x.Item3 && (x.Item1.Distance > originalLeftDist || x.Item1.Distance < originalRightDist))
				.Where(x => Mathf.Abs(screen.DistanceOnTimeline(x.Item1.Distance) -
									  screen.DistanceOnTimeline(centerPoint.Distance)) > 15)
				.ToList();
			if (lockedNearPoints.Count > 0)
				foreach (var lockedPoint in lockedNearPoints)
					if (lockedPoint.Item1.Distance < centerPoint.Distance &&
						lockedPoint.Item1.Distance > left.Distance)
					{
						left = lockedPoint.Item1;
						selectedIndices = selectedIndices.Where(x => x >= lockedPoint.Item2).ToArray();
					}
					else if (lockedPoint.Item1.Distance > centerPoint.Distance &&
							 lockedPoint.Item1.Distance < right.Distance)
					{
						right = lockedPoint.Item1;
						selectedIndices = selectedIndices.Where(x => x <= lockedPoint.Item2).ToArray();
					}
		}

		public bool CanSetStart(float distance)
		{
			// Converts the distance to a scene frame and asks the scene controller.
			return SceneController.CanSetStartFrame(SceneController.GetFrame(distance));
		}

		public bool CanSetFinish(float distance)
		{
			return SceneController.CanSetFinishFrame(SceneController.GetFrame(distance));
		}

		public void JumpToStart() => ProjectController.SplitsController.JumpToStart();

		public void JumpToFinish() => ProjectController.SplitsController.JumpToFinish();

		public override void Undo()
		{
			// Any screen refresh after undo or redo comes through the history events subscribed in
			// RegisterCallbacks.
			history.Undo();
		}

		public override void Redo()
		{
			history.Redo();
		}

		public void AddCustomHeightProfile(string name, bool show)
		{
			// Ignores names already present, including ones added by an earlier import.
			if (optionalPointLines.ContainsKey(name)) return;

			optionalPointLines.Add(name, (new HeightProfileHelper(
				ProjectController.ModifiedGpsData.SimplifiedData(name).Select((p, i) =>
				{
					// Altitudes at or below -10000 mark gaps: such a point borrows the original
					// altitude at the same index and is flagged invisible.
					return p.Altitude > -10000f
						? new SimplifiedGpsDataPoint
						{
							Distance = p.Distance,
							Altitude = p.Altitude,
							Visible = true
						}
						: new SimplifiedGpsDataPoint
						{
							Distance = p.Distance,
							Altitude = OriginalPoints.ProfilePointData[i].Altitude,
							Visible = false
						};
				}).ToList(), true), show));
		}

		/// <summary>
		/// Order matters. modifiedPointLine must exist before the region and the history are built
		/// around it. The cached reference profiles are rebuilt only for a new project id. Extra
		/// profiles from the modified data are added hidden.
		/// </summary>
		protected override void InitScreen()
		{
			base.InitScreen();
			UpdateDisplayOptions();
			modifiedPointLine =
				new HeightProfileHelper(ProjectController.ModifiedGpsData.SimplifiedData(null));
			if (!ProjectController.LoadedProjectId.Equals(cachedDataProjectID))
			{
				cachedDataProjectID = ProjectController.LoadedProjectId;
				optionalPointLines = ProjectController.OriginalGpsData.AdditionalAltitudeNames.ToDictionary(
					x => x,
					x => (new HeightProfileHelper(
							ProjectController.OriginalGpsData.SimplifiedData(x)), false));
				// The default profile starts visible; the additional altitudes start hidden.
				optionalPointLines.Add(DefaultProfile, (new HeightProfileHelper(
						ProjectController.OriginalGpsData.SimplifiedData(null)), true));
			}

			ProjectController.ModifiedGpsData.AdditionalAltitudeNames.ForEach(name => { AddCustomHeightProfile(name, false); });

			selectedPointRegion = new PointRoi(modifiedPointLine);
			screen.SetVideo(SceneController.TargetTexture);
			screen.SetRouteDistance(SceneController.TotalDistance);
			screen.UpdatePlaybackSpeed(ScenePositionController.PlaybackSpeed,
				ScenePositionController.RelativePlaybackSpeed);
			screen.CurrentDistanceChanged(ScenePositionController.TargetDistance,
				ScenePositionController.IsPlaying);
			screen.UpdateTimelinePoints();
			// A new history bound to the freshly built profile, so earlier undo steps are not kept
			// across reinitialisation.
			history = new History<HeightProfileHelper>(modifiedPointLine, Analytics);
			screen.UpdateHistoryControl(history.CanUndo, history.CanRedo);
			screen.RefreshTools();
			screen.HideFullScreenLoading();
		}

		private void OnPointsChanged()
		{
			screen.UpdateKeyframes();
			screen.UpdateHistoryControl(history.CanUndo, history.CanRedo);
			// Pushes the edited altitudes into the project.
			ProjectController.UpdateGpsProfile(ModifiedPoints.ProfilePointData);
		}

		public override void UpdateDisplayOptions()
		{
			base.UpdateDisplayOptions();
			// Turns off the scene helpers that other editors use and keeps split helpers and the
			// trajectory line.
			SceneController.SetDistanceVisibilityHelperActive(false);
			SceneController.SetEditDistanceHelperActive(false);
			SceneController.SetWidthHelpersActive(false);
			SceneController.SetLightHelpersActive(false);
			SceneController.SetSplitHelpersActive(true);
			SceneController.SetSoundsActive(false);
			UpdateTrajectoryVisualisation(true);
		}

		public void UpdateTrajectoryVisualisation(bool enable)
		{
			SceneController.SetTrajectoryVisualizationActive(enable, true, false, false, TrajectoryLineWidth);
		}

		/// <summary>
		/// The profile name is the file name with its extension, checked against names in both the
		/// original and modified data. The file's points are mapped onto the original route's
		/// points, with -10000 marking points that have no data. A 5-point moving average then runs
		/// over the altitudes, also taking -10000 as the no-data marker. The result is stored in
		/// the project and shown at once.
		/// </summary>
		public GpsImportResult ImportGpsProfile(string path, out ProfileMappingAnalytics analytics, out string name)
		{
			analytics = new ProfileMappingAnalytics();
			var projectData = new LocalProjectGpsFileData();
			name = Path.GetFileName(path);
			if (ProjectController.OriginalGpsData.AdditionalAltitudeNames.Contains(name) ||
				ProjectController.ModifiedGpsData.AdditionalAltitudeNames.Contains(name)) return GpsImportResult.SameName;

			try
			{
				projectData.LoadGpsFileData(path, false);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogError(e);
				// Load errors are logged and reported as CannotImportFile.
				return GpsImportResult.CannotImportFile;
			}

			var csvPoints = GpsUtils.PointsToDataPoints(projectData.Points);

			// A failed conversion is reported the same way as a mapping that finds no usable
			// points.
			if (csvPoints == null)return GpsImportResult.TooLoosePath;

			var points = HeightProfileMapping(csvPoints, ProjectController.OriginalGpsData.DataPoints(), out analytics, -10000f);
			if (points == null || points.Count == 0) return GpsImportResult.TooLoosePath;

			points = GpsUtils.ApplySmaToAltitude(points, 5, -10000f);
			if (points == null || points.Count == 0) return GpsImportResult.TooLoosePath;

			ProjectController.AddCustomHeightProfile(name, points.Select(p => p.Altitude).ToArray());
			AddCustomHeightProfile(name, true);
			screen.UpdateKeyframes();
			return GpsImportResult.Success;
		}

		public void RemoveGpsProfile(string name)
		{
			// Hiding first resets the clamp target if the removed profile was visible and
			// targeted. The later check covers a hidden target.
			if (!AdditionalAltitudes.ContainsKey(name)) return;

			SetVisibility(name, false);
			AdditionalAltitudes.Remove(name);
			ProjectController.RemoveCustomHeightProfile(name);
			if (CurrentClampToolTarget == name) CurrentClampToolTarget = DefaultProfile;
		}

		/// <summary>
		/// Scans the original simplified points linearly for the smallest absolute distance gap;
		/// ties keep the earlier index. Throws when there are no points.
		/// </summary>
		public int PointFromDistance(float distance)
		{
			var points = ProjectController.OriginalGpsData.SimplifiedData().ToList();
			if (points == null || points.Count == 0) throw new InvalidOperationException("The list of GPS data points is empty.");

			int closestIndex = -1;
			float distanceDifference = float.MaxValue;

			for (int i = 0; i < points.Count; i++)
				{
				var pointDifference = Mathf.Abs(points[i].Distance - distance);
				if (pointDifference < distanceDifference)
				{
					distanceDifference = pointDifference;
					closestIndex = i;
				}
			}

			return closestIndex;
		}

		protected override void RegisterCallbacks()
		{
			base.RegisterCallbacks();
			// Forwards playback state and the scene position straight to the screen; history
			// events refresh the keyframes and the undo controls.
			ScenePositionController.PlayStateChanged += screen.PlayModeUpdate;
			ScenePositionController.TargetDistanceChanged += screen.CurrentDistanceChanged;
			ScenePositionController.PlaybackSpeedChanged += OnPlaybackSpeedChanged;
			history.OnStepAction += OnPointsChanged;
			history.HistoryChanged += OnHistoryChanged;
		}

		protected override void UnregisterCallbacks()
		{
			base.UnregisterCallbacks();
			// The scene position controller may already be gone at teardown; the history is not
			// null-checked.
			if (ScenePositionController != null)
			{
				ScenePositionController.PlayStateChanged -= screen.PlayModeUpdate;
				ScenePositionController.TargetDistanceChanged -= screen.CurrentDistanceChanged;
				ScenePositionController.PlaybackSpeedChanged -= OnPlaybackSpeedChanged;
			}

			history.OnStepAction -= OnPointsChanged;
			history.HistoryChanged -= OnHistoryChanged;
		}

		private void OnPlaybackSpeedChanged(float speed) => screen.UpdatePlaybackSpeed(speed);

		private void OnHistoryChanged() => screen.UpdateHistoryControl(history.CanUndo, history.CanRedo);

		/// <summary>
		/// A run of indices into a shared point list. The properties look the points up on each
		/// access, so they reflect edits made after construction.
		/// </summary>
		public class PointInterval
		{
			private readonly List<SimplifiedGpsDataPoint> points;
			public int[] Indices { get; private set; }
			public SimplifiedGpsDataPoint[] Points => Indices.Select(x => points[x]).ToArray();
			public int First => Indices.First();
			public int Last => Indices.Last();
			public SimplifiedGpsDataPoint FirstPoint => points[First];
			public SimplifiedGpsDataPoint LastPoint => points[Last];

			public float RelativePosition(int index)
			{
				// Gives 0 at the interval's first point and 1 at its last, by distance.
				return VTMath.InverseLerp(FirstPoint.Distance, LastPoint.Distance, points[index].Distance);
			}

			public float RelaxedAltitude(int index)
			{
				return VTMath.Lerp(FirstPoint.Altitude, LastPoint.Altitude, RelativePosition(index));
			}

			public float ExtrapolatedRelaxedAltitude(float distance)
			{
				return VTMath.Lerp(FirstPoint.Altitude, LastPoint.Altitude,
					VTMath.InverseLerp(FirstPoint.Distance, LastPoint.Distance, distance));
			}

			public bool Empty => Indices.Length == 0;

			public float Length => LastPoint.Distance - FirstPoint.Distance;
			/// <summary>
			/// Altitude change per unit of distance between the interval's ends.
			/// </summary>
			public float Incline => (LastPoint.Altitude - FirstPoint.Altitude) / (LastPoint.Distance - FirstPoint.Distance);

			public PointInterval(int[] indices, List<SimplifiedGpsDataPoint> points)
			{
				Indices = indices;
				this.points = points;
			}
		}

		/// <summary>
		/// Distance range chosen on the timeline. Set orders the two bounds and counts the range
		/// valid only when neither is NaN and left &lt; right. The indices are recomputed only when
		/// valid; otherwise the getters hide the old ones.
		/// </summary>
		public class PointRoi
		{
			private readonly HeightProfileHelper points;
			private float leftDistance;
			private float rightDistance;
			private bool valid;
			private int[] selectedPointIndices = new int[0];

			public PointRoi(HeightProfileHelper profilePointHelper)
			{
				points = profilePointHelper;
				valid = false;
			}

			public bool Valid => valid;

			public float Left => !valid ? float.NaN : leftDistance;

			public float Right => !valid ? float.NaN : rightDistance;

			public int[] SelectedPointIndices => !valid ? new int[0] : selectedPointIndices;

			public int SelectedPointCount => !valid ? 0 : selectedPointIndices.Length;

			public void Set(float left, float right)
			{
				leftDistance = Mathf.Min(left, right);
				rightDistance = Mathf.Max(left, right);
				valid = !float.IsNaN(leftDistance) && !float.IsNaN(rightDistance) && leftDistance < rightDistance;
				if (valid) selectedPointIndices = points.GetPointIndices(leftDistance, rightDistance);
			}

			public PointInterval[] SelectedPointIndicesIntervals(IEnumerable<int> breakPoints)
			{
				if (selectedPointIndices.Length < 1)
					return new PointInterval[0];

				// Only break points strictly inside the selection split it, sorted by index.
				var selectedBreakPoints = breakPoints.Where(x =>
						x > selectedPointIndices.First() && x < selectedPointIndices.Last())
					.OrderBy(x => x).ToList();

				if (selectedBreakPoints.Count == 0)
					return new[] { new PointInterval(selectedPointIndices, points.ProfilePointData) };

				// Adjacent intervals share the break index. A selection of 10..20 with locked
				// points 14 and 17 gives [10..14], [14..17] and [17..20].
				selectedBreakPoints.Add(selectedPointIndices.Last());
				var intervals = new List<PointInterval>();
				var startPoint = selectedPointIndices.First();
				foreach (var breakPoint in selectedBreakPoints)
				{
					intervals.Add(new PointInterval(Enumerable.Range(startPoint, breakPoint - startPoint + 1).ToArray(),
						points.ProfilePointData));
					startPoint = breakPoint;
				}

				return intervals.Where(x => !x.Empty).ToArray();
			}

			public void Reset()
			{
				valid = false;
			}

			public bool IsInRange(float distance)
			{
				return valid && distance >= leftDistance && distance <= rightDistance;
			}
		}

		public class HistoryPointModifyStep : HistoryStep<HeightProfileHelper>
		{
			/// <summary>
			/// Per-point altitude before and after the edit; undo writes the before values and redo
			/// the after values, keeping each point's current distance.
			/// </summary>
			private (int index, float from, float to)[] change;

			public HistoryPointModifyStep(IEnumerable<(int index, float from, float to)> change)
			{
				this.change = change.ToArray();
			}

			public override void Undo(HeightProfileHelper ctrl)
			{
				foreach (var item in change)
					ctrl.ProfilePointData[item.index] = new SimplifiedGpsDataPoint
					{
						Altitude = item.from,
						Distance = ctrl.ProfilePointData[item.index].Distance
					};
			}

			public override void Redo(HeightProfileHelper ctrl)
			{
				foreach (var item in change)
					ctrl.ProfilePointData[item.index] = new SimplifiedGpsDataPoint
					{
						Altitude = item.to,
						Distance = ctrl.ProfilePointData[item.index].Distance
					};
			}

			public override bool TryConsolidate(HistoryStep<HeightProfileHelper> next)
			{
				// Merges a following modify step into this one, keeping each index's earliest from
				// and latest to. For example, 5:100→105 followed by 5:105→110 and 6:80→82 becomes
				// 5:100→110 and 6:80→82.
				if (!(next is HistoryPointModifyStep step2)) return false;

				var channelMap = new Dictionary<int, Tuple<float, float>>();
				foreach (var item in change)
					channelMap[item.index] = new Tuple<float, float>(item.from, item.to);
				foreach (var item in step2.change)
					if (channelMap.TryGetValue(item.index, out var tuple))
						channelMap[item.index] = new Tuple<float, float>(tuple.Item1, item.to);
					else
						channelMap[item.index] = new Tuple<float, float>(item.from, item.to);

				change = channelMap.Select(x => (x.Key, x.Value.Item1, x.Value.Item2)).ToArray();
				return true;
			}
		}
	}
}
