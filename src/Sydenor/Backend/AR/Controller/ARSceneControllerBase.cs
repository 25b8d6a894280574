/*
 * Base component for an AR view that overlays 3D content on route video. On Awake it creates a
 * camera, a video controller placed in front of that camera, and a directional light; on OnDestroy
 * it destroys them again. Frames, route distances and world points are converted through the
 * IVideoSync and ARRoute fields, which this class reads but does not assign. Scene positions are
 * route positions minus cameraOffset. Target frame and distance are kept in step and passed to the
 * video controller, and each LateUpdate refreshes the video texture before letting the subclass
 * move the camera.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.AR.Object;
using SydenorLib.AR;
using SydenorLib.Logging;
using SydenorLib.Video;
using UnityEngine;

namespace Sydenor.Backend.AR.Controller
{
    public abstract class ARSceneControllerBase : MonoBehaviour
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        
        /// <summary>
        /// These are static, so every controller shares them: they hold the last target distance
        /// set through the property and the route frame count at that moment.
        /// </summary>
        private static float cachedTargetDistance;
        private static int cachedFrameCount;

        protected Action LeftHandChanged;
        protected Camera arCamera;
        protected Light arLight;
        protected ARRoute route;
        protected ARVideoController videoController;
        protected IVideoSync videoSync;
        protected Vector3 cameraOffset;
        protected Dictionary<Guid, ARObject> arObjects = new Dictionary<Guid, ARObject>();

        private float targetFrame;
        private float targetDistance;
        private bool leftHanded;

        protected abstract void UpdateCamera();

        public Camera ARCamera => arCamera;
        public float FrameCount => videoSync.LastVideoFrame;
        public float TotalDistance => videoSync.LastDistance;
        public float TargetFrame => targetFrame;
        /// <summary>
        /// True when the video's current frame is within 0.01 of the target frame.
        /// </summary>
        public bool IsFrameReady => Math.Abs(CurrentFrame - TargetFrame) < 0.01f;

        public float TargetDistance
        {
            get
            {
                // A positive per-instance value wins; a value of zero or below falls back to the
                // shared cache.
                if (targetDistance > 0)
                {
                    return targetDistance;
                }

                // The cache is used only when the current route has the same FrameCount as at the
                // last set. With a null route this comparison is false, so the getter returns 0.
                if (route?.FrameCount == cachedFrameCount)
                {
                    return cachedTargetDistance;
                }

                return 0;
            }
            set
            {
                targetDistance = value;
                cachedTargetDistance = value;
                // Reads route.FrameCount directly, so the setter needs a route. SetTargetFrame and
                // SetTargetDistance write the field rather than this property, so they do not
                // refresh the shared cache.
                cachedFrameCount = route.FrameCount;
            }
        }

        public float CurrentFrame => videoController.CurrentFrame;
        public float LastVideoFrame => videoSync.LastVideoFrame;
        public float CurrentDistance => GetDistance(CurrentFrame);
        public IVideoSync VideoSync => videoSync;

        public bool LeftHanded
        {
            get => leftHanded;

            set
            {
                if (leftHanded != value)
                {
                    leftHanded = value;
                    LeftHandChanged?.Invoke();
                }
            }
        }

        protected virtual void Awake()
        {
            // Order matters: InitVideo parents the video object under arCamera, so the camera must
            // exist first.
            InitCamera();
            InitVideo();
            InitLight();
        }

        protected virtual void OnDestroy()
        {
            Destroy(arLight.gameObject);
            Destroy(videoController.gameObject);
            Destroy(arCamera.gameObject);

            ARCustomModelLoader.UnloadAllAndClearAsync();
        }

        public void SetTargetFrame(float frame, bool jump = false)
        {
            SetTargetPosition(frame, null, jump);
        }

        public void SetTargetDistance(float distance, bool jump = false)
        {
            SetTargetPosition(null, distance, jump);
        }

        public float GetFrame(float distance)
        {
            // Returns 0 when videoSync is unassigned, as GetDistance does.
            return videoSync?.GetVideoFrameAtDistance(distance) ?? 0;
        }

        public float GetFrame(float frame, float deltaDistance)
        {
            // Steps along the route by distance rather than by frames. For example, if frame 100
            // lies at distance 50, a deltaDistance of 10 returns the frame at distance 60.
            return GetFrame(GetDistance(frame) + deltaDistance);
        }

        public float GetDistance(float frame)
        {
            return videoSync?.GetDistanceForVideoFrame(frame) ?? 0;
        }

        public virtual bool RemoveObject(Guid id)
        {
            return arObjects.Remove(id);
        }

        public (float frame, float xOffset, float yOffset) GetRoutePosition(Vector3 worldPoint, int? startFrame = null, int? endFrame = null)
        {
            // Adds cameraOffset to go from scene space back to route space, undoing the
            // subtraction in GetWorldPosition.
            var position = worldPoint + cameraOffset;
            startFrame ??= Mathf.FloorToInt(CurrentFrame);
            // By default the search runs from the current frame, rounded down, to the frame 300
            // distance units ahead, rounded up.
            endFrame ??= Mathf.CeilToInt(GetFrame(CurrentDistance + 300));

            var frame = route.FindClosestFrame(position, startFrame.Value, endFrame.Value);
            var rotation = route.GetTrajectoryOrientation(frame);

            // Projects the point's offset from the trajectory camera position onto the
            // trajectory's right and up axes. For example, a point 2 units right and 1 unit up of
            // that position gives (2, 1); any forward component is dropped.
            var xOffset = Vector3.Dot(position - route.GetCameraPosition(frame), rotation * Vector3.right);
            var yOffset = Vector3.Dot(position - route.GetCameraPosition(frame), rotation * Vector3.up);

            return (frame, xOffset, yOffset);
        }

        public Vector3 GetWorldPosition(float frame, float xOffset = 0, float yOffset = 0)
        {
            var rotation = route.GetTrajectoryOrientation(frame);
            var trajectoryPosition = route.GetCameraPosition(frame);

            // The offsets are rotated into the trajectory's frame, so xOffset follows its right
            // axis and yOffset its up axis. Subtracting cameraOffset then places the result in
            // scene space.
            var offsetVector = rotation * new Vector3(xOffset, yOffset, 0);

            return trajectoryPosition + offsetVector - cameraOffset;
        }

        public Quaternion GetTrajectoryOrientation(float frame)
        {
            return route.GetTrajectoryOrientation(frame);
        }

        protected virtual void LateUpdate()
        {
            // The video texture is updated before the subclass positions the camera in the same
            // frame.
            videoController.UpdateTexture();
            UpdateCamera();
        }

        protected void AddObject(ARObject arObject)
        {
            // An empty Id is replaced with a new Guid before insertion, while a non-empty Id that
            // is already present makes Dictionary.Add throw.
            if (arObject.Id == Guid.Empty)
            {
                arObject.Id = Guid.NewGuid();
            }

            arObjects.Add(arObject.Id, arObject);
        }

        private void InitCamera()
        {
            arCamera = new GameObject("ARCamera").AddComponent<Camera>();
            arCamera.gameObject.AddComponent<AudioListener>();

            arCamera.transform.parent = transform;
            arCamera.transform.position = Vector3.zero;

            // The camera renders only the AR environment and AR model layers.
            arCamera.cullingMask = (1 << ARConstants.AREnvironmentLayer) | (1 << ARConstants.ARModelsLayer);
            // With no clearing and a depth of 1, this camera draws over whatever lower-depth
            // cameras already rendered in the frame.
            arCamera.clearFlags = CameraClearFlags.Nothing;
            arCamera.depth = 1;
        }

        private void InitVideo()
        {
            videoController = new GameObject("Video").AddComponent<ARVideoController>();
            videoController.transform.parent = arCamera.transform;
            // Places the video object one unit along the camera's forward axis, with the camera's
            // own rotation.
            videoController.transform.localPosition = Vector3.forward;
            videoController.transform.localRotation = Quaternion.identity;
        }

        private void InitLight()
        {
            arLight = new GameObject("ARLight").AddComponent<Light>();

            arLight.type = LightType.Directional;
            arLight.transform.parent = transform;
            // The light has a fixed direction, pitched 60 degrees and turned 15 degrees about the
            // vertical axis, and lights only the same two layers as the camera.
            arLight.transform.rotation = Quaternion.Euler(60, 15, 0);
            arLight.shadows = LightShadows.Soft;
            arLight.shadowStrength = 1f;
            arLight.cullingMask = (1 << ARConstants.AREnvironmentLayer) | (1 << ARConstants.ARModelsLayer);
        }

        private void SetTargetPosition(float? frame, float? distance, bool jump = false)
        {
            // One of frame or distance is expected, and the other is derived through videoSync so
            // that both targets agree. If frame is null, distance must have a value, or
            // distance.Value throws.
            if (frame != null)
            {
                targetFrame = frame.Value;
                targetDistance = GetDistance(targetFrame);
            }
            else
            {
                targetDistance = distance.Value;
                targetFrame = GetFrame(targetDistance);
            }

            // jump is passed on to the video controller unchanged.
            videoController.SetTargetFrame(targetFrame, jump);
        }

        public async Task SwitchVideoQuality(int qualityIndex)
        {
            await videoController.SwitchVideoQuality(qualityIndex);
        }

        public int CurrentVideoQualityIndex => videoController.CurrentQualityIndex;
        public IReadOnlyList<string> VideoQualityNames => videoController.VideoQualityNames;
    }
}
