using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Route;
using Sydenor.Backend.AR.Serialization;
using Sydenor.Backend.Segments;
using Sydenor.Backend.Video;
using Sydenor.UI.Analytics;
using Sydenor.UI.Screens.Common.AR;
using Sydenor.Utils;
using SydenorLib.AR;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using SydenorLib.Video;
using Sydenor.TransformationTools;
using UnityEngine;


namespace Sydenor.Backend.AR.Controller
{
	public class ARSceneControllerEditor : ARSceneControllerBase
	{
		private static readonly ILogger Log = SydenorLogger.GetLogger();
		public static readonly Vector3 CameraOriginOffset = Vector3.up * -100; // Move the camera to the bottom

		private const float MinRouteLengthFrames = 500;
		
		private bool initialized;
		private ARAssetsManager assetsManager;
		private GpsData gpsData;
		private RenderTexture targetTexture;
		private bool showVideo = true;
		private bool show3DWorld;
		private Func<bool> isPlaying;
		private float startFrame;
		private float finishFrame;
		private List<ClimbDetector.Climb> climbs;
		private IUiAnalyticsManager analytics;

		private ARSceneChunksControllerEditor chunksController;
		private ARSceneModelsControllerEditor modelsController;
		private ARSceneHelpersControllerEditor helpersController;
		private ARSceneVisibilityControllerEditor visibilityController;
		private ARSceneLaneWidthControllerEditor laneWidthController;
		private ARSceneLightingControllerEditor lightingController;
		private ARSceneSplitsControllerEditor splitsController;
		private ARSceneTrajectoryControllerEditor trajectoryVisualizationController;
		private ARModelPrefabLoader prefabLoader;

		public ARSceneModelsControllerEditor ModelsController => modelsController;
		public bool NeedsUpdateClimbs { get; set; }

		public RenderTexture TargetTexture => targetTexture;
		public float CurrentFrame => ShowVideo ? videoController.CurrentFrame : videoController.TargetFrame;

		public GpsDataPoint TargetGpsDataPoint => gpsData.GetPoint(GetDistance(TargetFrame));
		public float GetSmoothGpsBearingAt(float distance) => gpsData.GetSmoothBearing(distance);
		public float GetGpsBearing(float distance) => gpsData.GetBearing(distance);
		public GpsDataPoint[] GetGpsPoints() => gpsData.DataPoints().ToArray();

		public global::SydenorLib.AR.ARRoute Route => route;

		public List<ClimbDetector.Climb> Climbs
		{
			get
			{
				if(NeedsUpdateClimbs)
				{
					UpdateClimbs();
					NeedsUpdateClimbs = false;
				}

				return climbs;
			}
		}

		public float CursorDistance => GetCursorDistance(TargetDistance);
		public float CursorDistanceFromStart => CursorDistance - StartDistance;
		public float CursorFrame => GetFrame(CursorDistance);
		public const float CursorOffset = 8; // Offset so there is some space from start in the 3D world
		public const float DistanceBetweenLaneRiders = 5;

		public float StartFrame => startFrame;
		public float FinishFrame => finishFrame;
		public float StartDistance => GetDistance(StartFrame);
		public float FinishDistance => GetDistance(FinishFrame);

		public Action ShowTexturedChunksChanged
		{
			get { return chunksController.ShowTexturedChunksChanged; }
			set { chunksController.ShowTexturedChunksChanged = value; }
		}

		public void Init(IUiAnalyticsManager analytics)
		{
			this.analytics = analytics;
		}

		#region Unity Message

		protected override void Awake()
		{
			base.Awake();
			assetsManager = IoC.Get<ARAssetsManager>();

			InitPrefabLoader();
			InitChunksController();
			InitModelsController();
			InitHelpersController();
			InitVisibilityController();
			InitLaneWidthController();
			InitLightingController();
			InitSplitsController();
			InitTrajectoryVisualizationController();
			ObjectOutlineController.SceneController = this;

			LeftHandChanged += trajectoryVisualizationController.UpdateGpsPoints;
			laneWidthController.PointRemoved += trajectoryVisualizationController.UpdateGpsPoints;
		}

		protected override void OnDestroy()
		{
			ReleaseTargetTexture();
			Destroy(splitsController.GameObject);
			Destroy(lightingController.GameObject);
			Destroy(laneWidthController.GameObject);
			Destroy(visibilityController.GameObject);
			Destroy(helpersController.GameObject);
			Destroy(modelsController.GameObject);
			Destroy(chunksController.GameObject);
			Destroy(trajectoryVisualizationController.GameObject);

			videoController.CloseVideoAsync().AsyncCall(context: GetType());
			base.OnDestroy();

			Resources.UnloadUnusedAssets();
		}

		#endregion

		public async Task InitVideoAsync(ProjectVideoSelection videos, int videoIndex, GpsData gpsData, CancellationToken ct = default)
		{
			this.gpsData = gpsData;
			await videoController.OpenVideoAsync(videos, videoIndex, ct);
			InitVideoSynchronization(gpsData, videoController.FrameRate);
		}

		public async Task InitSceneAsync(global::SydenorLib.AR.ARRoute route, List<ARModel> chunks, ARSceneData sceneData, Func<bool> isPlaying, Action<float> progressCallback, CancellationToken ct = default)
		{
			if(videoSync == null)
				throw new InvalidOperationException("Video is not opened. Call InitVideoAsync first.");

			this.route = route;
			this.isPlaying = isPlaying;

			route.CreateTrajectoryOrientationsForUGC();

			finishFrame = route.FrameCount - 1;
			SetStartFrame(0);
			modelsController.Init(route, videoSync);
			laneWidthController.Init(prefabLoader, route, videoSync);
			visibilityController.Init(route, videoSync, prefabLoader);
			lightingController.Init(prefabLoader, route, videoSync);
			splitsController.Init(prefabLoader, route, videoSync);
			helpersController.Init(prefabLoader, route, videoSync, ct => GetLaneWidth(ct));
			trajectoryVisualizationController.Init(route, videoSync, gpsData, ct => GetLaneWidth(ct));

			CreateTargetTexture(1920, 1080); // Full HD

			chunks?.ForEach(AddChunk);
			await LoadSceneAsync(sceneData, ct);
			SetTargetDistance(GetDistance(StartFrame) - CursorOffset, jump: true); // Set distance so its at the current frame at start
			SetRiderHelperActive(helpersController.GetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.Rider));
			SetSplitHelpersActive(splitsController.HelpersActive);
			SetTrajectoryVisualizationActive(trajectoryLines: false, spotHeightLabels: false, fixedColor: true, outline: true, width: 0.1f);

			const float progressRatio = 0.75f;
			await chunksController.UpdateAsync(cameraOffset, GetDistance(CurrentFrame), p => progressCallback?.Invoke(progressRatio * p));
			await laneWidthController.PrebuildRouteAsync(p => progressCallback?.Invoke(progressRatio + (1 - progressRatio) * p));
			laneWidthController.UploadChunkMeshes();

			ForceUpdateHelpers();
			RouteTransformerManager.Change3DWorldVisibility(!showVideo);

			initialized = true;
		}

		public float GetCursorDistance(float distance)
		{
			return distance + CursorOffset;
		}

		public float GetDistanceFromOrigin(float distanceFromStart)
		{
			return distanceFromStart + StartDistance;
		}

		public float GetDistanceFromStart(float distanceFromOrigin)
		{
			return distanceFromOrigin - StartDistance;
		}

		public bool CanSetStartFrame(float frame) => frame < finishFrame - MinRouteLengthFrames;

		public bool CanSetFinishFrame(float frame) => frame > startFrame + MinRouteLengthFrames;

		public void SetStartFrame(float frame)
		{
			startFrame = Mathf.Clamp(frame, GetFrame(CursorOffset), finishFrame - MinRouteLengthFrames);
			TryCreateStartFinishHelper();
			StartFrameChanged?.Invoke();
			NeedsUpdateClimbs = true;
			analytics.SendStartFinishSetStartInteractionEventAsync(route.GetDistanceForFrame(startFrame)).AsyncCall(context: GetType());
		}

		public Action StartFrameChanged;

		public void SetFinishFrame(float frame)
		{
			finishFrame = Mathf.Clamp(frame, startFrame + MinRouteLengthFrames, route.FrameCount - 1);
			TryCreateStartFinishHelper();
			FinishFrameChanged?.Invoke();
			NeedsUpdateClimbs = true;
			analytics.SendStartFinishSetFinishInteractionEventAsync(route.GetDistanceForFrame(finishFrame)).AsyncCall(context: GetType());
		}

		public Action FinishFrameChanged;

		#region Adding intervention points

		public void AddChunk(ARModel chunk)
		{
			AddObject(chunk);
			chunksController.AddChunk(chunk);
		}

		public void AddModel(ARModelEditor model)
		{
			AddObject(model);
			modelsController.AddModel(model);
		}

		public void AlignsToReferenceObject(ARModelEditor objectToBeAligned, ARModelEditor referenceModel, bool fixReferenceRotation = false, bool reverse = false)
		{
			modelsController.AlignsToReferenceObject(objectToBeAligned, referenceModel, fixReferenceRotation, reverse);
		}

		public void UpdateModelOffset(ARModelEditor model)
		{
			modelsController.UpdateOffsets(model);
		}

		public void AddHelper(ARObject helper)
		{
			AddObject(helper);
			helpersController.AddHelper(helper);
		}

		public void AddVisibilityPoint(ARVisibilityModel point)
		{
			AddObject(point);
			UpdateObjectProperties(point);
			visibilityController.AddKeyPoint(point);
			visibilityController.Update(cameraOffset, CurrentFrame);
		}

		public void AddLaneWidthPoint(ARLaneWidthModel point)
		{
			AddObject(point);
			UpdateObjectProperties(point);
			laneWidthController.AddKeyPoint(point);
			laneWidthController.Update(cameraOffset, CurrentFrame);
			ForceUpdateHelpers();
		}

		public void AddLightingPoint(ARLightingModel point)
		{
			AddObject(point);
			UpdateObjectProperties(point);
			lightingController.AddIntensityKeyPoint(point);
			lightingController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void AddShadingPoint(ARShadingModel point)
		{
			AddObject(point);
			UpdateObjectProperties(point);
			lightingController.AddShadingKeyPoint(point);
			lightingController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void AddLightDirectionPoint(ARLightDirectionModel point)
		{
			AddObject(point);
			UpdateObjectProperties(point);
			lightingController.AddDirectionKeyPoint(point);
			lightingController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void AddSplitPoint(ARSplitModel point)
		{
			AddObject(point);
			UpdateObjectProperties(point);
			splitsController.AddSplitKeyPoint(point);
			splitsController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void PassHistoryActionReferenceToLightingScene(Action<ARShadingModel, ARShadingModel> action)
		{
			lightingController.PushModifyHistoryAction = action;
		}

		#endregion

		#region Preview Point Editing
		public ARLightingModel TempLightingPoint
		{
			get => lightingController.TempLightingPoint;
			set => lightingController.TempLightingPoint = value;
		}
		public ARShadingModel TempShadingPoint
		{
			get => lightingController.TempShadingPoint;
			set => lightingController.TempShadingPoint = value;
		}
		public ARVisibilityModel TempVisibilityPoint
		{
			get => visibilityController.TempVisibilityPoint;
			set => visibilityController.TempVisibilityPoint = value;
		}
		public ARLaneWidthModel TempWidthPoint
		{
			get => laneWidthController.TempWidthPoint;
			set => laneWidthController.TempWidthPoint = value;
		}

		#endregion

		//Dummy to interface with editor
		#region Editing intervention points

		//==============================
		//Get Functions
		//==============================

		public ARObject GetARObject(Guid id)
		{
			return arObjects.TryGetValue(id, out var arModel) ? arModel : null;
		}

		public ARModelEditor GetModel(Guid id)
		{
			return modelsController.GetModel(id);
		}

		public IEnumerable<ARModelEditor> GetModels()
		{
			return modelsController.GetModels();
		}

		public ARObject GetHelper(Guid id)
		{
			return helpersController.GetHelper(id);
		}

		public IEnumerable<ARObject> GetHelpers()
		{
			return helpersController.GetHelpers();
		}

		public IReadOnlyCollection<ARVisibilityModel> GetVisibilityPoints()
		{
			return visibilityController.GetKeyPoints();
		}

		public ARVisibilityModel GetVisibilityPoint(Guid id)
		{
			return visibilityController.GetKeyPoint(id);
		}

		public IReadOnlyCollection<ARLaneWidthModel> GetLaneWidthPoints()
		{
			return laneWidthController.GetKeyPoints();
		}

		public ARLaneWidthModel GetLaneWidthPoint(Guid id)
		{
			return laneWidthController.GetKeyPoint(id);
		}

		public ARLaneWidthModel GetCurrentLaneWidthPoint()
		{
			return laneWidthController.GetKeyPoints().FirstOrDefault(x => Mathf.Abs(x.DistanceOnRoute - (this.CurrentDistance + CursorOffset)) < 0.5f);
		}

		public IReadOnlyCollection<ARLightingModel> GetLightIntensityPoints()
		{
			return lightingController.GetIntensityKeyPoints();
		}

		public IReadOnlyCollection<ARShadingModel> GetShadingPoints()
		{
			return lightingController.GetShadingKeyPoints();
		}

		public ARLightingModel GetLightIntensityPoint(Guid ID)
		{
			return lightingController.GetIntensityKeyPoint(ID);
		}

		public ARShadingModel GetShadingPoint(Guid ID)
		{
			return lightingController.GetShadingKeyPoint(ID);
		}

		public ARLightDirectionModel GetLightDirectionPoint(Guid ID)
		{
			return lightingController.GetDirectionKeyPoint(ID);
		}

		public IReadOnlyCollection<ARLightDirectionModel> GetLightDirectionPoints()
		{
			return lightingController.GetDirectionKeyPoints();
		}

		public IReadOnlyCollection<ARSplitModel> GetSplitPoints()
		{
			return splitsController.GetSplitKeyPoints();
		}

		public IReadOnlyCollection<ARSplitModel> GetInvalidSplitPoints()
		{
			return splitsController.GetSplitKeyPoints().Where(x => x.Frame <= startFrame || x.Frame >= finishFrame).ToList();
		}
		
		public override bool RemoveObject(Guid id)
		{
			chunksController.RemoveChunk(id);
			modelsController.RemoveModel(id);
			helpersController.RemoveHelper(id);
			if(visibilityController.RemoveKeyPoint(id) || laneWidthController.RemoveKeyPoint(id) || lightingController.RemoveKeyPoint(id) || visibilityController.RemoveKeyPoint(id) || splitsController.RemoveKeyPoint(id))
			{
				visibilityController.Update(cameraOffset, CurrentFrame);
				laneWidthController.Update(cameraOffset, CurrentFrame);
				lightingController.Update(cameraOffset, CurrentFrame);
				visibilityController.Update(cameraOffset, CurrentFrame);
				splitsController.Update(cameraOffset, CurrentFrame);

				ForceUpdateHelpers();
			}

			return base.RemoveObject(id);
		}

		//==============================
		//Modify Functions
		//==============================
		public void ModifyVisibilityPoint(Guid id, ARVisibilityModel newPointData)
		{
			var point = visibilityController.ModifyKeyPoint(id, newPointData);
			UpdateObjectProperties(point);
			visibilityController.Update(cameraOffset, CurrentFrame);
		}

		public void ModifyLaneWidthPoint(Guid id, ARLaneWidthModel newPointData)
		{
			var point = laneWidthController.ModifyKeyPoint(id, newPointData);
			UpdateObjectProperties(point);
			laneWidthController.Update(cameraOffset, CurrentFrame);
			ForceUpdateHelpers();
			trajectoryVisualizationController.NeedsRecalculateGeometry = true;
		}

		public void ModifyLightIntensityPoint(Guid id, ARLightingModel newPointData)
		{
			var point = lightingController.ModifyIntensityKeyPoint(id, newPointData);
			UpdateObjectProperties(point);
			lightingController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void ModifyShadingPoint(Guid id, ARShadingModel newPointData)
		{
			var point = lightingController.ModifyShadingKeyPoint(id, newPointData);
			UpdateObjectProperties(point);
			lightingController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void ModifyLightDirectionPoint(Guid id, ARLightDirectionModel newPointData)
		{
			var point = lightingController.ModifyDirectionKeyPoint(id, newPointData);
			UpdateObjectProperties(point);
			lightingController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void ModifySplitPoint(Guid id, ARSplitModel newPointData)
		{
			var point = splitsController.ModifySplitKeyPoint(id, newPointData);
			UpdateObjectProperties(point);
			splitsController.Update(cameraOffset, CurrentFrame);
			UpdateLight();
		}

		public void ModifyLaneWidthGeometry()
		{
			laneWidthController.NeedsRecalculateGeometry = true;
			trajectoryVisualizationController.NeedsRecalculateGeometry = true;
		}

		public void UpdateGpsProfile()
		{
			trajectoryVisualizationController.UpdateGpsPoints();
		}
		#endregion

		public async Task LoadChunkTexturesAsync(Action<int, int> progressCallback = null)
		{
			await chunksController.LoadChunkTexturesAsync(progressCallback);
		}

		public bool ShowVideo
		{
			get => showVideo;
			set
			{
				if(showVideo == value)
					return;

				showVideo = value;
				videoController.gameObject.SetActive(showVideo);

				if(!showVideo)
					arCamera.clearFlags = CameraClearFlags.Skybox;
				else
					arCamera.clearFlags = CameraClearFlags.SolidColor;

				UpdateShowTexturedChunks();
				RouteTransformerManager.Change3DWorldVisibility(!showVideo);
			}
		}

		public void RemoveAllModels()
		{
			splitsController.Clean();
			lightingController.Clean();
			laneWidthController.Clean();
			modelsController.Clean();
		}

		public float GetCurrentVisibilityDistance() => visibilityController.CurrentVisibility;

		public float GetVisibilityDistance(float frame) => visibilityController.GetVisibilityValue(frame);

		public (float left, float right) GetCurrentLaneWidth() => laneWidthController.CurrentLaneWidth;

		public (float left, float right) GetLaneWidth(float frame) => laneWidthController.GetLaneWidth(frame);

		public ARLightingData GetCurrentLightData() => lightingController.GetLightData();

		public ARLightingData GetLightData(float frame) => lightingController.GetLightData(frame);

		public ARShadingData GetShadeData(float frame) => lightingController.GetShadeData(frame).Item1;

		public (float height, float azimuth) GetCurrentLightDirection() => lightingController.CurrentDirection;

		public (float height, float azimuth) GetLightDirection(float frame) => lightingController.GetDirectionValue(frame);

		public float GetTrajectoryOffset(float frame) => trajectoryVisualizationController.GetRiderLaneOffset(frame);

		#region Scene Objects

		public void SetTrajectoryVisualizationActive(bool trajectoryLines, bool spotHeightLabels = false, bool fixedColor = true, bool outline = true, float width = 0.1f)
		{
			trajectoryVisualizationController.ShowTrajectory = trajectoryLines;
			trajectoryVisualizationController.ShowSpotHeightLabels = spotHeightLabels;
			trajectoryVisualizationController.ShowFixedColor = fixedColor;
			trajectoryVisualizationController.ShowOutline = outline;
			trajectoryVisualizationController.Width = width;
		}

		public void SetModelsActive(bool active)
		{
			modelsController.ModelsActive = active;
			modelsController.Update(cameraOffset, CurrentFrame, (CurrentFrame - 300, GetFrame(CurrentFrame, GetCurrentVisibilityDistance())) );
		}

		public void UpdateModel(ARModelEditor model)
		{
			modelsController.UpdateModel(model, (CurrentFrame - 300, GetFrame(CurrentFrame, GetCurrentVisibilityDistance())) );
		}

		public void SetSoundsActive(bool active)
		{
			modelsController.SoundsActive = active;
			modelsController.Update(cameraOffset, CurrentFrame, (CurrentFrame - 300, GetFrame(CurrentFrame, GetCurrentVisibilityDistance())));
		}

		public void SetWidthHelpersActive(bool active)
		{
			laneWidthController.HelpersActive = active;
			laneWidthController.Update(cameraOffset, CurrentFrame);
			ForceUpdateHelpers();
		}

		public void SetLightHelpersActive(bool active)
		{
			lightingController.HelpersActive = active;
			lightingController.Update(cameraOffset, CurrentFrame);
		}

		public void SetSplitHelpersActive(bool active)
		{
			TryCreateStartFinishHelper();
			splitsController.HelpersActive = active;
			helpersController.SetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.Split, active);
			splitsController.Update(cameraOffset, CurrentFrame);
			helpersController.Update(cameraOffset, CurrentFrame, GetCurrentVisibilityDistance(), isPlaying());
		}

		public void SetEditDistanceHelperActive(bool active)
		{
			TryCreateSingleEditDistanceHelper();
			helpersController.SetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.EditBarrier, active);
			helpersController.Update(cameraOffset, CurrentFrame, GetCurrentVisibilityDistance(), isPlaying());
		}

		public void SetRiderHelperActive(bool active)
		{
			if(active)
			{
				helpersController.SetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.VisibilityRiders, false);
			}
			helpersController.ResetRidersOffset();
			TryCreateRiderHelper();
			helpersController.SetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.Rider, active);
			helpersController.Update(cameraOffset, CurrentFrame, GetCurrentVisibilityDistance(), isPlaying());
		}

		public void ChangeVisibilityRidersOffset(float change)
		{
			helpersController.ChangeRidersOffset(change);
		}

		public void SetLaneRidersHelperActive(bool active)
		{
			if(active)
			{
				helpersController.SetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.Rider, false);
			}
			TryCreateLineRiderHelpers();
			helpersController.SetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.VisibilityRiders, active);
			helpersController.Update(cameraOffset, CurrentFrame, GetCurrentVisibilityDistance(), isPlaying());
		}

		public void SetDistanceVisibilityHelperActive(bool active)
		{
			visibilityController.HelpersActive = active;
			helpersController.SetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.VisibilityDistanceBarrier, active);
			helpersController.Update(cameraOffset, CurrentFrame, GetCurrentVisibilityDistance(), isPlaying());
		}

		private void TryCreateSingleEditDistanceHelper()
		{
			var helper = arObjects.Values.FirstOrDefault(x => x is AREditDistanceHelperModel);
			if(helper != null)
				return;

			var editHelper = new AREditDistanceHelperModel();
			editHelper.DistanceOffset = CursorOffset;
			AddHelper(editHelper);
		}

		private void TryCreateRiderHelper()
		{
			var helper = arObjects.Values.FirstOrDefault(x => x is ARRiderHelperModel { IsMainRider: true });
			if(helper != null)
				return;

			var riderHelper = new ARRiderHelperModel();
			riderHelper.IsMainRider = true;
			riderHelper.DistanceOffset = CursorOffset;
			AddHelper(riderHelper);
		}

		private void TryCreateLineRiderHelpers()
		{
			var helper = arObjects.Values.FirstOrDefault(x => x is ARRiderHelperModel { IsMainRider: false });
			if(helper != null)
				return;

			for(var i = 0; i <= LaneRidersCount; i++)
			{
				var riderHelper = new ARRiderHelperModel();
				riderHelper.DistanceOffset = CursorOffset + i * DistanceBetweenLaneRiders;
				AddHelper(riderHelper);

				if(i == 0)
				{
					riderHelper.AttachCollider = true;
				}
			}
		}

		private void TryCreateStartFinishHelper()
		{
			var start = arObjects.Values.FirstOrDefault(x => x is ARSplitModel && (x.Name == "Start")) as ARSplitModel;
			var finish = arObjects.Values.FirstOrDefault(x => x is ARSplitModel && (x.Name == "Finish")) as ARSplitModel;

			if(start == null)
				AddHelper(new ARSplitModel() { Name = "Start", Frame = startFrame, PrefabType = ARModelType.StartLine });
			else
				start.Frame = startFrame;

			if(finish == null)
				AddHelper(new ARSplitModel() { Name = "Finish", Frame = finishFrame, PrefabType = ARModelType.FinishLine });
			else
				finish.Frame = finishFrame;
		}

		public const float LaneRidersCount = 70;
		#endregion

		#region Azimuth calculation
		public float GetCameraAzimuthAt(float distance)
		{
			// Default forward vector of the camera
			var cameraForward = Vector3.forward;

			// Apply rotation to the default forward vector
			cameraForward = route.GetCameraRotation(GetFrame(distance)) * cameraForward;

			// Ignore the vertical component of the forward vector.
			// This will set the x and z components to only consider the
			// horizontal direction.
			var forwardXZ = new Vector3(cameraForward.x, 0, cameraForward.z).normalized;

			// Signed angle in degrees around the vertical axis
			var azimuth = Vector3.SignedAngle(Vector3.forward, forwardXZ, Vector3.up);

			// Account for eg -45 instead of 315
			azimuth = (azimuth + 360 ) % 360;

			return azimuth;
		}

		public float CompensateAzimuthAt(float azimuth, float distance)
		{
			return azimuth - Mathf.DeltaAngle(GetUnityTrajectoryAzimuthAt(GetFrame(distance)), GetSmoothGpsBearingAt(distance));
		}

		#endregion

		#region Trajectory azimuth calculation

		public float GetUnityTrajectoryAzimuthAt(float frame)
		{
			// local azimuth calculation function
			float GetAzimuthUnity(Vector3 from, Vector3 to)
			{
				// Direction vector from the actual position to the next point
				var direction = to - from;
				// Avoid any potential interactions with gradients
				direction.y = 0;
				if(direction.sqrMagnitude < 1e-8)
					return 0;
				// calculate azimuth in radians based on vertical axis
				var azimuthRadians = Mathf.Atan2(direction.x, direction.z);
				// convert azimuth to degrees
				var azimuth = azimuthRadians * Mathf.Rad2Deg;
				// Ensure the result is within the range [0, 360)
				if(azimuth < 0)
				{
					azimuth += 360;
				}
				return azimuth;
			}

			var fromFrame = frame - 1;
			var toFrame = frame + 1;

			var from = GetWorldPosition(fromFrame);
			var to = GetWorldPosition(toFrame);

			return GetAzimuthUnity(from, to);
		}

		#endregion

		#region Serialization

		public ARSceneData Serialize()
		{
			return new ARSceneData()
			{
				Models = modelsController.Serialize(),
				Visibilities = visibilityController.Serialize(),
				LaneDefinition = laneWidthController.Serialize(),
				Lightings = lightingController.SerializeLighting(),
				Shadings = lightingController.SerializeShading(),
				LightDirections = lightingController.SerializeLightDirections(),
				Segments = ARSegmentsController.Instance.SerializeSegments(),
				StartFrame = startFrame,
				FinishFrame = finishFrame,
#if !SYDENOR_DEBUG || SYDENOR_RELEASE
				BackupAssets = modelsController.GetBackupAssets(),
#endif
			};
		}

		#endregion

		#region Properties

		private bool maskModelsEditMode;

		public bool IsChunkTexturesLoaded => chunksController.IsChunkTexturesLoaded;

		public bool IsChunkTexturesShown => chunksController.ShowTexturedChunks;

		// Show 3D world
		public bool Show3DWorld
		{
			get => show3DWorld;
			set
			{
				if(show3DWorld == value)
					return;

				show3DWorld = value;
				UpdateShowTexturedChunks();
			}
		}

		// Show Models
		public bool ShowModels
		{
			get => modelsController.ModelsActive;
			set => SetModelsActive(value);
		}

		// Show models preview sound
		public bool ShowSounds
		{
			get => modelsController.SoundsActive;
			set => SetSoundsActive(value);
		}

		// Show start and finish markers
		public bool ShowHStartSplitMarkers
		{
			get => splitsController.HelpersActive;
			set => SetSplitHelpersActive(value);
		}

		// Show lane width markers
		public bool ShowLaneWidthMarkers
		{
			get => laneWidthController.HelpersActive;
			set => SetWidthHelpersActive(value);
		}

		// Show light markers
		public bool ShowLightMarkers
		{
			get => lightingController.HelpersActive;
			set => SetLightHelpersActive(value);
		}

		// Show trajectory
		public bool ShowTrajectory
		{
			get => trajectoryVisualizationController.ShowTrajectory;
			set => SetTrajectoryVisualizationActive(value);
		}

		// Show visibility markers
		public bool ShowVisibilityMarkers
		{
			get => helpersController.GetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.VisibilityDistanceBarrier);
			set => SetDistanceVisibilityHelperActive(value);
		}

		// Show virtual rider
		public bool ShowVirtualRider
		{
			get => helpersController.GetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.Rider);
			set => SetRiderHelperActive(value);
		}

		// Show visibility riders
		public bool ShowVisibilityRiders
		{
			get => helpersController.GetHelperVisibility(ARSceneHelpersControllerEditor.HelperType.VisibilityRiders);
			set => SetLaneRidersHelperActive(value);
		}

		public bool ShowMaskModels
		{
			get => maskModelsEditMode;
			set
			{
				var shouldEnterMaskModelsEditMode = Show3DWorld || value;

				if(maskModelsEditMode == shouldEnterMaskModelsEditMode)
					return;

				maskModelsEditMode = shouldEnterMaskModelsEditMode;

				GetModels()
					.Where(m => m.HasTag("mask object"))
					.ForEach(m => DepthModelHelper.UpdateMaskModelMaterial(m.Instance.gameObject, value));

				helpersController.ShowMaskModels = value;

				MaskModelsModeChanged?.Invoke(value);
			}
		}
		public Action<bool> MaskModelsModeChanged;

		#endregion

		public void ForceUpdateHelpers()
		{
			helpersController.ForceUpdateHelpers();
		}

		private void UpdateShowTexturedChunks()
		{
			chunksController.ShowTexturedChunks = show3DWorld || !showVideo;
			ShowMaskModels = chunksController.ShowTexturedChunks;
		}

		protected override void LateUpdate()
		{
			base.LateUpdate();

			if(!initialized)
				return;

			helpersController.LeftHanded = LeftHanded;
			trajectoryVisualizationController.LeftHanded = LeftHanded;

			visibilityController.Update(cameraOffset, CurrentFrame);
			laneWidthController.Update(cameraOffset, CurrentFrame);
			chunksController.Update(cameraOffset, GetDistance(CurrentFrame));
			modelsController.Update(cameraOffset, CurrentFrame, (CurrentFrame - 300, GetFrame(CurrentFrame, GetCurrentVisibilityDistance()) ));
			helpersController.Update(cameraOffset, CurrentFrame, GetCurrentVisibilityDistance(), isPlaying());

			lightingController.Update(cameraOffset, CurrentFrame);
			splitsController.Update(cameraOffset, CurrentFrame);

			trajectoryVisualizationController.Update(cameraOffset, CurrentFrame);
		}

		protected override void UpdateCamera()
		{
			if(!initialized)
				return;

			var frame = CurrentFrame;

			// When video is not showing then camera have to be updated from the target frame
			if(!showVideo)
				frame = TargetFrame;

			route.SetCameraProjection(frame, arCamera, imageProportions: (float) targetTexture.width / targetTexture.height);

			arCamera.transform.rotation = route.GetCameraRotation(frame);
			arCamera.transform.position = CameraOriginOffset;
			cameraOffset = route.GetCameraPosition(frame) - CameraOriginOffset;

			UpdateLight();
		}

		protected void UpdateLight()
		{
			var lightData = GetCurrentLightData();
			arLight.color = ARSceneLightingControllerEditor.GetLightColor(lightData);
			arLight.shadowStrength = lightData.ShadowStrength;
			RenderSettings.ambientIntensity = lightData.Ambient;

			var (height, azimuth) = GetCurrentLightDirection();
			var lightDirection = ARSceneLightingControllerEditor.GetVectorDirection(height, azimuth);
			arLight.transform.forward = -lightDirection;
		}

		private void InitChunksController()
		{
			var gameObject = CreateControllerGameObject("Chunks");
			chunksController = new ARSceneChunksControllerEditor(gameObject);
		}

		private void InitPrefabLoader()
		{
			prefabLoader = new ARModelPrefabLoader();
		}

		private void InitModelsController()
		{
			var gameObject = CreateControllerGameObject("Models");
			modelsController = new ARSceneModelsControllerEditor(this, gameObject);
		}

		private void InitHelpersController()
		{
			var gameObject = CreateControllerGameObject("Helpers");
			helpersController = new ARSceneHelpersControllerEditor(gameObject);
		}

		private void InitVisibilityController()
		{
			var gameObject = CreateControllerGameObject("Visibility");
			visibilityController = new ARSceneVisibilityControllerEditor(gameObject);
		}

		private void InitLaneWidthController()
		{
			var gameObject = CreateControllerGameObject("LaneWidth");
			laneWidthController = new ARSceneLaneWidthControllerEditor(gameObject);
		}

		private void InitTrajectoryVisualizationController()
		{
			var gameObject = CreateControllerGameObject("TrajectoryVisualization");
			trajectoryVisualizationController = new ARSceneTrajectoryControllerEditor(gameObject);
		}

		private void InitLightingController()
		{
			var gameObject = CreateControllerGameObject("Lighting");
			lightingController = new ARSceneLightingControllerEditor(gameObject);
		}

		private void InitSplitsController()
		{
			var gameObject = CreateControllerGameObject("Splits");
			splitsController = new ARSceneSplitsControllerEditor(gameObject);
		}

		public GameObject GetPrefabLoaderObject(ARModelType ARtype, Transform parent)
		{
			return prefabLoader.GetModel(ARtype, parent);
		}

		private void InitVideoSynchronization(GpsData gpsData, double frameRate)
		{
			var videoPoints = gpsData.DataPoints().Select(x => new VideoPoint()
			{
				Distance = x.RelativeDistance,
				Time = x.RelativeTime,
			}).ToList();

			videoSync = new VideoPointsSync(videoPoints, (float) frameRate);
		}

		private async Task LoadSceneAsync(ARSceneData sceneData, CancellationToken ct = default)
		{
			if(sceneData == null)
				return;

			if(sceneData.StartFrame != 0)
				SetStartFrame(sceneData.StartFrame);

			if(sceneData.FinishFrame != 0)
				SetFinishFrame(sceneData.FinishFrame);

			await LoadModelsAsync(sceneData.Models, sceneData.BackupAssets, ct);
			LoadVisibilities(sceneData.Visibilities);
			LoadLaneDefinitions(sceneData.LaneDefinition);
			LoadLighting(sceneData.Lightings);
			LoadShading(sceneData.Shadings);
			LoadLightDirections(sceneData.LightDirections);
			ARSegmentsController.Instance.LoadSegments(sceneData.Segments);
		}

		private async Task LoadModelsAsync(List<ARModelKeyPointData> sceneModels, List<ARAssetData> backupAssets, CancellationToken ct = default)
		{
			if(sceneModels == null || sceneModels.Count == 0)
				return;

			var assets = await assetsManager.LoadAssetsListAsync(ct);
			ct.ThrowIfCancellationRequested();

			if(assets == null)
				throw new Exception("Loading assets list failed.");

			var assetsDict = assets.ToDictionary(a => a.AssetUrl);
			var backupAssetsDict = backupAssets?.ToDictionary(a => a.AssetUrl) ?? new Dictionary<string, ARAssetData>();

			foreach(var sceneModel in sceneModels)
			{
				var assetUrl = sceneModel.AssetUrl;
				if(string.IsNullOrEmpty(assetUrl))
				{
					Log.Warn("Model could not be loaded as there is no asset url attached to it.");
					continue;
				}

				if(!assetsDict.TryGetValue(assetUrl, out var assetData) && !backupAssetsDict.TryGetValue(assetUrl, out assetData))
				{
					Log.Warn("Model could not be loaded as there is no asset with url " + assetUrl + ".");
					continue;
				}

				var assetFilePath = await assetsManager.GetAssetFileAsync(assetUrl, ct: ct);
				ct.ThrowIfCancellationRequested();

				if(assetFilePath == null)
				{
					Log.Warn("Asset file download failed for asset with url " + assetUrl + ".");
					// ignored, model may alternatively use default prefab asset
				}

				var model = new ARModelEditor(assetData, assetFilePath)
				{
					Name = sceneModel.Name ?? assetData.Name,
					Frame = sceneModel.Frame,
					PositionOffset = sceneModel.PositionOffset.ToUnityVector(),
					RotationOffset = Quaternion.Euler(sceneModel.RotationOffset.ToUnityVector()),
					Scale = sceneModel.Scale.ToUnityVector(),
					Animation = sceneModel.Animation?.Select(x => new ARAnimationKey(x)).ToList(),
					IsHiddenOutsideAnimationRange = sceneModel.IsHiddenOutsideAnimationRange,
					HoldCameraDistance = sceneModel.HoldCameraDistance,
					AllowAnimation = true,
					Visibility = sceneModel.Visibility,
					CustomVisibility = sceneModel.CustomVisibility,
					PlaySoundFrame = sceneModel.PlaySoundFrame,
					InRideMessage = assetData.Tags.Contains("in-ride message") ? new ARInRideMessage(sceneModel.InRideMessage ?? new ARModelInRideMessageData()) : null,
				};

				AddModel(model);
			}
		}

		private void LoadVisibilities(List<ARFloatKeyPointData> sceneKeypoints)
		{
			if(sceneKeypoints == null)
				return;

			foreach(var pointData in sceneKeypoints)
			{
				AddVisibilityPoint(new ARVisibilityModel()
				{
					Frame = pointData.Frame,
					Visibility = pointData.Value,
				});
			}
		}

		private void LoadLaneDefinitions(ARLaneDefinitionData sceneKeypoints)
		{
			if(sceneKeypoints?.Left == null || sceneKeypoints.Right == null || sceneKeypoints.Left.Count != sceneKeypoints.Right.Count)
				return;

			foreach(var (left, right) in sceneKeypoints.Left.Select((left, i) => (left, sceneKeypoints.Right[i])))
			{
				AddLaneWidthPoint(new ARLaneWidthModel()
				{
					Frame = left.Frame,
					Left = left.Value,
					Right = right.Value,
				});
			}
		}

		public void LoadShading(List<ARShadingKeyPointData> sceneKeypoints)
		{
			if(sceneKeypoints == null)
				return;

			foreach(var pointData in sceneKeypoints)
			{
				AddShadingPoint(new ARShadingModel()
				{
					Frame = pointData.Frame,
					Intensity = pointData.Intensity,
					ShadowStrength = pointData.ShadowStrength,
					Temperature = pointData.Temperature,
					Ambient = pointData.Ambient,
					InShadow = pointData.InShadow
				});
			}
		}

		private void LoadLighting(List<ARLightingKeyPointData> sceneKeypoints)
		{
			if(sceneKeypoints == null)
				return;

			foreach(var pointData in sceneKeypoints)
			{
				AddLightingPoint(new ARLightingModel()
				{
					Frame = pointData.Frame,
					Intensity = pointData.Intensity,
					ShadowStrength = pointData.ShadowStrength,
					Temperature = pointData.Temperature,
					Ambient = pointData.Ambient,
				});
			}
		}

		private void LoadLightDirections(List<ARVector2KeyPointData> sceneKeypoints)
		{
			if(sceneKeypoints == null)
				return;

			foreach(var pointData in sceneKeypoints)
			{
				AddLightDirectionPoint(new ARLightDirectionModel()
				{
					Frame = pointData.Frame,
					Height = pointData.Value.x,
					Azimuth = pointData.Value.y,
				});
			}
		}

		private void CreateTargetTexture(int width, int height)
		{
			ReleaseTargetTexture();

			this.targetTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
			{
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				useMipMap = false
			};
			if(!targetTexture.Create())
				throw new Exception("RenderTexture creation failed.");

			if(arCamera != null)
				arCamera.targetTexture = targetTexture;

			videoController.SetOutputResolution(new Vector2Int(targetTexture.width, targetTexture.height));
		}

		private void ReleaseTargetTexture()
		{
			if(targetTexture == null)
				return;

			if(arCamera != null)
				arCamera.targetTexture = null;

			targetTexture.Release();
			targetTexture = null;
			Log.Info("RenderTexture targetTexture released.");
		}

		private GameObject CreateControllerGameObject(string name)
		{
			var go = new GameObject(name);
			go.transform.parent = transform;
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			return go;
		}

		private void UpdateObjectProperties(ARObject obj)
		{
			if(obj is IHaveCachedDistance haveCachedDistanceObj)
			{
				haveCachedDistanceObj.DistanceOnRoute = GetDistance(haveCachedDistanceObj.Frame);
			}
		}

		#region Debug methods

		public void SwitchTrajectoryMode()
		{
			laneWidthController.SwitchTrajectoryMode();
			laneWidthController.Update(cameraOffset, CurrentFrame);
			ForceUpdateHelpers();
		}

		public void SwitchTrajectorySmoothingEnabled()
		{
			laneWidthController.SwitchTrajectorySmoothingEnabled();
			laneWidthController.Update(cameraOffset, CurrentFrame);
			ForceUpdateHelpers();
		}

		public void SwitchDebugLinesEnabled()
		{
			laneWidthController.SwitchDebugLinesEnabled();
		}

		public void SwitchChunkMeshesEnabled()
		{
			laneWidthController.SwitchChunkMeshesEnabled();
			laneWidthController.Update(cameraOffset, CurrentFrame);
			ForceUpdateHelpers();
		}

		public void BuildRoute()
		{
			laneWidthController.BuildRoute();
			laneWidthController.Update(cameraOffset, CurrentFrame);
			ForceUpdateHelpers();
		}

		#endregion

		public Texture2D TakeVideoSnapshot()
		{
			var backup = RenderTexture.active;

			RenderTexture.active = TargetTexture;

			var result = new Texture2D(TargetTexture.width, TargetTexture.height, TextureFormat.RGB24, false);
			result.ReadPixels(new Rect(0, 0, TargetTexture.width, TargetTexture.height), 0, 0);
			result.Apply();

			RenderTexture.active = backup;

			return result;
		}

		private void UpdateClimbs()
		{
			var dataPoints = gpsData?.DataPoints();
			if(dataPoints == null || dataPoints.Length == 0)
				return;
			
			var distances = dataPoints.Select(p => (double)p.RelativeDistance).ToList();
			var altitudes = dataPoints.Select(p => (double)p.Altitude).ToList();
			
			climbs = ClimbDetector.DetectClimbs(distances, altitudes, startDistance: StartDistance, endDistance: FinishDistance);
		}
	}
}
