/*
 * Drives AR scene playback from a Unity component. It holds the play state and a speed in km/h,
 * and on each frame while playing it pushes the scene controller's target distance forward by the
 * distance covered at that speed. Seek, jump and speed changes clamp their input, send an
 * analytics event without waiting for it, pass the result to the scene controller and raise the
 * matching event. Init must run first, since every path reads the stored scene controller and
 * analytics.
 */
using System;
using NLog;
using Sydenor.Backend.AR.Controller;
using Sydenor.UI.Analytics;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.Backend.AR.Controller
{
    public class ARScenePositionController : MonoBehaviour
    {
        // playback speeds are in km/h (not in m/s as Time.deltaTime would suggest)

        private const float MinPlaybackSpeed = 1;
        private const float DefaultPlaybackSpeed = 20;
        private const float MaxPlaybackSpeed = 200;

        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        public event Action<bool> PlayStateChanged;
        public event Action<float, bool> TargetDistanceChanged;
        public event Action<float> PlaybackSpeedChanged;

        private ARSceneControllerBase sceneController;

        private bool isPlaying;
        private float playbackSpeed = DefaultPlaybackSpeed;

        private IUiAnalyticsManager analytics;

        public float TargetDistance => sceneController.TargetDistance;
        public float TargetFrame => sceneController.TargetFrame;
        public float CurrentDistance => sceneController.CurrentDistance;
        public float CurrentFrame => sceneController.CurrentFrame;
        public bool IsPlaying => isPlaying;
        public float PlaybackSpeed => playbackSpeed;
        /// <summary>
        /// Maps 1 to 200 km/h onto 0 to 1; SetRelativePlaybackSpeed applies the inverse mapping.
        /// </summary>
        public float RelativePlaybackSpeed => Mathf.InverseLerp(MinPlaybackSpeed, MaxPlaybackSpeed, playbackSpeed);
        /// <summary>
        /// True only for the editor scene controller while it shows video.
        /// </summary>
        private bool LimitPlaybackSpeed => sceneController is ARSceneControllerEditor { ShowVideo: true };


        public void Init(ARSceneControllerBase sceneController, IUiAnalyticsManager analytics)
        {
            this.sceneController = sceneController;
            this.analytics = analytics;
        }

        public void SeekFrame(float frame)
        {
            frame = ClampTargetFrame(frame);
            analytics.SendVideoSetFrameInteractionEventAsync((int)frame).AsyncCall(); // fake wait for completion

            sceneController.SetTargetFrame(frame, true);

            // The target distance is read back after the frame is set, because the event carries a
            // distance.
            TargetDistanceChanged?.Invoke(TargetDistance, isPlaying);
        }

        public void SeekDistance(float distance)
        {
            distance = ClampTargetDistance(distance);
            analytics.SendVideoSetDistanceInteractionEventAsync((int)distance).AsyncCall(); // fake wait for completion

            sceneController.SetTargetDistance(distance, true);

            TargetDistanceChanged?.Invoke(distance, isPlaying);
        }
        
        public void JumpDistance(float deltaDistance)
        {
            SeekDistance(TargetDistance + deltaDistance);
        }
        
        public void SetRelativePlaybackSpeed(float speed)
        {
            speed = Mathf.Clamp01(speed);
            // Example: 0.5 gives 100.5 km/h and is reported to analytics as 50.
            playbackSpeed = Mathf.Lerp(MinPlaybackSpeed, MaxPlaybackSpeed, speed);
            analytics.SendVideoSpeedInteractionEventAsync(Mathf.RoundToInt(speed * 100)).AsyncCall(); // fake wait for completion
            PlaybackSpeedChanged?.Invoke(playbackSpeed);
        }

        public void TogglePlay()
        {
            // Analytics receives the play state as it will be after the toggle.
            analytics.SendVideoPlaybackInteractionEventAsync(!isPlaying).AsyncCall(); // fake wait for completion
            if (isPlaying)
                Stop();
            else
                Play();
        }

        public void Play()
        {
            if (isPlaying)
                return;

            isPlaying = true;
            PlayStateChanged?.Invoke(isPlaying);
        }

        public void Stop()
        {
            if (!isPlaying)
                return;

            isPlaying = false;
            PlayStateChanged?.Invoke(isPlaying);
        }

        private void Update()
        {
            // Unity calls this on every frame; nothing moves while paused.
            if (!isPlaying)
                return;
            
            // stop playback at the end of the route
            if (CurrentFrame >= sceneController.FrameCount)
            {
                // Sets the flag directly and raises PlayStateChanged, in the same way Stop does.
                isPlaying = false;
                PlayStateChanged?.Invoke(false);
                return;
            }
            
            // only playback forwards
            float distanceFromPlaybackSpeed = playbackSpeed * 1000 / 3600 * Time.deltaTime;
            // With video shown in the editor and the current distance not past the target, the
            // target only rises to one step past the current distance, so it cannot run ahead
            // while the shown position lags. Example: current 100, target 100.5 and step 0.1 keep
            // the target at 100.5.
            float targetDistance = LimitPlaybackSpeed && CurrentDistance <= TargetDistance
                ? Mathf.Max(TargetDistance, CurrentDistance + distanceFromPlaybackSpeed)
                : TargetDistance + distanceFromPlaybackSpeed;

            targetDistance = ClampTargetDistance(targetDistance);
            sceneController.SetTargetDistance(targetDistance, false);

            TargetDistanceChanged?.Invoke(TargetDistance, true);
        }

        private float ClampTargetFrame(float frame)
        {
            return Mathf.Clamp(frame, 0, sceneController.FrameCount);
        }

        private float ClampTargetDistance(float distance)
        {
            return Mathf.Clamp(distance, 0, sceneController.TotalDistance);
        }
    }
}
