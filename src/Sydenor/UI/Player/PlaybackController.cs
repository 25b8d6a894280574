/*
 * Drives preview playback of a project's video files through one lazily created player component
 * and tracks the cut data (start, end and cutout ranges) edited against it. LoadProject resets
 * state, measures the full-resolution frame rate and total frame count on a worker thread, then
 * opens the video, in preview quality when every file has a low-resolution match. When the open
 * completes, a warm-up callback installs the render texture, builds fresh cut data and raises
 * VideoLoaded. Cut data is stored in full-resolution frames, while TargetFrame is in the loaded
 * quality, so every comparison goes through the two conversion methods. Update advances playback
 * each frame, skipping cutout ranges and stopping at the cut end.
 */
using System;
using System.Collections.Generic;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.VideoEditing;
using Caliburn.Micro;
using Sydenor.Backend.Utils;
using Sydenor.UI.Analytics;
using SydenorLib.UI.Controller;
using SydenorLib.Utils.Threading;
using SydenorLib.Video.SXPlayer;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Sydenor.UI.Player
{
    public enum VideoQuality
    {
        High,
        Preview
    }
    
    public class PlaybackController : MonoBehaviourWithLog
    {
        public event Action<bool> PlayStateChanged;
        public event Action<int, bool> CurrentFrameChanged;
        public event Action<RenderTexture, double> VideoLoaded;
        public event Action VideoLoadFailed;

        public event Action VideoCutDataNeedsSave;

        public const VideoQuality DefaultVideoQuality = VideoQuality.Preview;
        public const VideoQuality FallbackVideoQuality = VideoQuality.High;
        /// <summary>
        /// Filled only by LookForStandingAreas and passed back by TestStandingAreasCutouts.
        /// </summary>
        public List<VideoStandingData> StandingAreas;

        public VideoQuality VideoQuality { get; private set; } = VideoQuality.Preview;

        private static PlaybackController instance;

        private VideoCutDataValidator videoCutDataValidator;

        private IUiAnalyticsManager analytics;

        private LocalProjectData data;

        /// <summary>
        /// The first access builds a new GameObject with this component and calls Init, so the
        /// player and analytics are ready before any other member runs.
        /// </summary>
        public static PlaybackController Instance => instance ??= CreateInstance();

        public int CurrentVideoFrameCount { get; private set; }
        public RenderTexture VideoTexture { get; private set; }
        public VideoCutData VideoCutData { get; private set; }
        /// <summary>
        /// Rounds up, so a target of 12.2 reports frame 13.
        /// </summary>
        public int CurrentRoundedFrame => Mathf.CeilToInt(TargetFrame);
        public float TargetFrame { get; private set; }
        public bool IsPlaying { get; private set; }
        public const float MinPlaybackRatio = 0.5f;
        public const float MaxPlaybackRatio = 8f;

        /// <summary>
        /// Reads from the validator, which exists only between LoadProject and DropProject.
        /// </summary>
        public List<LocalProjectGpsFileData> GpsFiles => videoCutDataValidator.GpsFiles;
        
        private static PlaybackController CreateInstance()
        {
            GameObject playbackController = new GameObject("PreviewPlayer");
            PlaybackController result = playbackController.AddComponent<PlaybackController>();
            result.Init();
            return result;
        }
        
        /// <summary>
        /// Set only in Init, so it exists only on an instance built through Instance.
        /// </summary>
        private UGCPlayer player;

        private void Init()
        {
            player = gameObject.AddComponent<UGCPlayer>();
            player.VideoOpenCompleted += OnVideoOpenCompleted;
            analytics = IoC.Get<IUiAnalyticsManager>();
        }

        /// <summary>
        /// Stays false until the warm-up callback finishes, and every playback entry point checks
        /// it before it reads VideoCutData or the frame count.
        /// </summary>
        private bool isPlayerReady;

        /// <summary>
        /// Fractional playback position that Update accumulates, kept apart from TargetFrame so
        /// small per-frame steps build up between whole frames.
        /// </summary>
        private float playTargetFrame;

        public async Task LoadProject(LocalProjectData project, Action errorCallback = null)
        {
            data = project;
            
            // These resets happen before any await, so Update and TogglePlay see an idle, unready
            // controller while the new project loads.
            isPlayerReady = false;
            IsPlaying = false;
            TargetFrame = 0f;
            playTargetFrame = 0f;
            videoCutDataValidator = new VideoCutDataValidator(project);

            // StartLoad reports failure by returning false and not by throwing, so the callback is
            // the caller's only failure signal.
            if (!await StartLoad())
                errorCallback?.Invoke();
        }

        public async Task<bool> StartLoad()
        {
            try
            {
                // The reference rate and frame count must be known before the video opens, because
                // the open-completed handler derives safe margins and frame conversions from them.
                await Task.Run(FindReferenceFrameRate);

                LoadVideo(VideoQuality.Preview);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Loading failed: {ex.Message}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false when the quality is already active. A Preview request can still end in
        /// High if any file has no low-resolution match.
        /// </summary>
        public async Task<bool> SwitchQuality(VideoQuality quality)
        {
            if (quality == VideoQuality)
                return false;

            await player.CloseVideoAsync();
            return LoadVideo(quality);
        }

        private bool LoadVideo(VideoQuality quality)
        {
            // Thrown before any state changes. When reached through StartLoad it is caught and
            // turned into a false result.
            if (data == null)
                throw new NullReferenceException("Project must be loaded before switching quality.");

            VideoQuality = quality;
            var pathList = data.VideoFiles.Select(x => x.VideoFilePath).ToList();
            
            if (quality == VideoQuality.Preview)
            {
                // Every file has to have a match: one missing file restarts the whole load in High
                // quality, so the two qualities are never mixed.
                for (int i = 0; i < pathList.Count; i++)
                {
                    if (GoProLowResMatch.TryFindLrvForMp4(pathList[i], out string match))
                    {
                        pathList[i] = match;
                    }
                    else // fallback test
                    {
                        return LoadVideo(VideoQuality.High);
                    }
                }
            }

            // Stops running playback, and raises PlayStateChanged, before the player switches
            // sources.
            if (IsPlaying)
                TogglePlay();
            

            player.OpenVideoAsync(pathList);
            player.ForceSeek();
            return true;
        }

        private float hiResFrameRate;

        private float lowResFrameRate;
        
        private long hiResFrameCount;

        /// <summary>
        /// Runs on a worker thread. It opens each full-resolution file, takes the frame rate from
        /// the first file only and sums the frame counts of all files. For example, two files of
        /// 1800 frames at 30 fps give a rate of 30 and a count of 3600.
        /// </summary>
        private void FindReferenceFrameRate()
        {
            if (data?.VideoFiles == null)
            {
                log.Error($"Unable to find reference frame rate.");
                return;
            }
            
            hiResFrameCount = 0;
            for (var i = 0; i < data.VideoFiles.Count; i++)
            {
                var checker = new SXPlayerVideoChecker(data.VideoFiles[i].VideoFilePath);
                checker.OpenVideo();

                if (i == 0)
                {
                    hiResFrameRate = (float)checker.FrameRate; // for this case, expect all items to have the same framerate
                }
                hiResFrameCount += checker.FrameCount;
            }
        }

        public float ConvertFrameToCurrentQuality(float frame)
        {
            if (VideoQuality == VideoQuality.High) return frame;
            // Scales by the ratio of the two frame rates, so frame 600 with a 60 fps source and a
            // 30 fps preview becomes 300. In High quality the frame passes through unchanged.
            return frame / hiResFrameRate * currentVideoFrameRate;
        }
        public float ConvertFrameToHighQuality(float frame)
        {
            if (VideoQuality == VideoQuality.High) return frame;
            return frame / currentVideoFrameRate * hiResFrameRate;
        }

        /// <summary>
        /// Turns a crop rectangle given as fractions into pixels of the first video file. For
        /// example, x 0.25 on a width of 1920 becomes 480.
        /// </summary>
        public void SetCropData(Rect rectRelative)
        {
            RectInt cropData = new RectInt();
            var videoChecker = new SXPlayerVideoChecker(data.VideoFiles.First().VideoFilePath);
            videoChecker.OpenVideo();
            Vector2Int resolution = videoChecker.FrameSize;

            cropData.x = Mathf.RoundToInt(rectRelative.x * resolution.x);
            cropData.y = Mathf.RoundToInt(rectRelative.y * resolution.y);
            cropData.width = Mathf.RoundToInt(rectRelative.width * resolution.x);
            cropData.height = Mathf.RoundToInt(rectRelative.height * resolution.y);

            VideoCutData.CropData = cropData;
        }
        
        public void SaveVideoCutData(string videoCutDataFilePath)
        {
            // Clearing the change time after writing stops Update from raising
            // VideoCutDataNeedsSave again until the next edit.
            string json = VideoCutData.Serialize();
            File.WriteAllText(videoCutDataFilePath, json);
            VideoCutData.ClearLastChangeTime();

        }

        public void LoadOrCreateVideoCutData(string videoCutDataFilePath)
        {
            if (File.Exists(videoCutDataFilePath))
            {
                string json = File.ReadAllText(videoCutDataFilePath);
                VideoCutData = VideoCutData.Deserialize(json, analytics);
            }
            else
            {
                // With no saved file, the cut data starts at the safe margins and has no cutouts.
                VideoCutData = new VideoCutData(analytics);
                var margins = GetSafeMargins();
                VideoCutData.ClearAndInitialize(margins.startFrame, margins.endFrame);
            }
        }

        /// <summary>
        /// Cancellation errors are ignored, and any other error raises VideoLoadFailed.
        /// </summary>
        private void OnVideoOpenCompleted(UGCPlayer ugcPlayer, Exception ex)
        {
            if (ex == null)
            {
                player.PreparePlayback();

                var tmpVideoTexture = new RenderTexture(player.FrameSize.x, player.FrameSize.y, 0,
                    RenderTextureFormat.ARGB32, 0)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false
                };
                tmpVideoTexture.Create();

                // Everything that depends on the opened stream is deferred to this warm-up
                // callback, which then marks the controller ready.
                player.StartWarmUp(1, tmpVideoTexture, () =>
                {
                    // The old texture is released only when it is a different object, so a stale
                    // texture is not kept after a reload.
                    if (VideoTexture != null && VideoTexture != tmpVideoTexture)
                        VideoTexture.Release();
                    VideoTexture = tmpVideoTexture;
                    if (VideoQuality == VideoQuality.Preview) lowResFrameRate = (float)player.FrameRate;

                    CurrentVideoFrameCount = (int)player.FrameCount;

                    currentVideoFrameRate = (float)player.FrameRate;
                    // Each completed open, including a quality switch, replaces VideoCutData with
                    // fresh cut data set to the safe margins.
                    VideoCutData = new VideoCutData(analytics);
                    var margins = GetSafeMargins();
                    VideoCutData.ClearAndInitialize(margins.startFrame, margins.endFrame);

                    isPlayerReady = true;

                    // Restores the previous position after a reload by rescaling TargetFrame with
                    // the stored frame rates. A position of zero is not restored.
                    if (TargetFrame > 0f)
                    {
                        if (VideoQuality == VideoQuality.Preview) // convert frame to low quality if required
                        {
                            SetFrame(TargetFrame / hiResFrameRate * lowResFrameRate, true);
                        }
                        else
                        {
                            SetFrame(TargetFrame / lowResFrameRate * hiResFrameRate, true);
                        }
                    }

                    VideoLoaded?.Invoke(VideoTexture, currentVideoFrameRate);
                });
            }
            else if (ex is not OperationCanceledException)
            {
                OnPlayerLoadFailed();
            }
        }

        /// <summary>
        /// Trims ten seconds from each end of the full-resolution timeline. At 30 fps and 1000
        /// frames this gives (300, 699). At 500 frames the start would pass the end, so the whole
        /// range (0, 499) is returned. With no measured data the result is (0, -1).
        /// </summary>
        public (int startFrame, int endFrame) GetSafeMargins()
        {
            (int startFrame, int endFrame) result = (0, (int) hiResFrameCount - 1);
            if (hiResFrameCount <= 0 || hiResFrameRate <= 0)
            {
                log.Warn("Reference video frame rate or frame count is zero");
                return result;
            } 
            
            int startFrameEx = Mathf.RoundToInt(10 * hiResFrameRate);
            int endFrameEx = Mathf.RoundToInt(hiResFrameCount - 10 * hiResFrameRate - 1);
            if (startFrameEx >= endFrameEx)
                return result;
            
            return (startFrameEx, endFrameEx);
        }

        private void OnPlayerLoadFailed()
        {
            VideoLoadFailed?.Invoke();
        }

        /// <summary>
        /// Releases the texture and clears the cut data and validator, so a project must be loaded
        /// again before playback or validation.
        /// </summary>
        public void DropProject()
        {
            isPlayerReady = false;
            VideoCutData = null;
            videoCutDataValidator = null;
            player.CloseVideoAsync();

            if (VideoTexture != null)
            {
                VideoTexture.Release();
                VideoTexture = null;
            }
        }

        public void TogglePlay()
        {
            // The analytics event is sent even when the player is not ready.
            analytics.SendVideoPlaybackInteractionEventAsync(!IsPlaying).AsyncCall();

            if (!isPlayerReady)
                return;
            
            // Starting play at or past the cut end rewinds to the cut start, so playback can start
            // again.
            if (!IsPlaying && TargetFrame >= ConvertFrameToCurrentQuality(VideoCutData.EndFrame))
            {
                TargetFrame = ConvertFrameToCurrentQuality(VideoCutData.StartFrame);
                playTargetFrame = TargetFrame;
            }

            IsPlaying = !IsPlaying;
            PlayStateChanged?.Invoke(IsPlaying);
        }

        public void SetPlaybackRatio(float ratio)
        {
            playbackRatio = Mathf.Clamp(ratio, MinPlaybackRatio, MaxPlaybackRatio);
            // The analytics value is the unclamped ratio's position in the allowed range as a
            // percentage. For example, 4.25 reports 50.
            analytics.SendVideoSpeedInteractionEventAsync(Mathf.RoundToInt(Mathf.InverseLerp(MinPlaybackRatio, MaxPlaybackRatio,ratio) * 100f)).AsyncCall();
        }

        public void Seek(float frame)
        {
            if (!isPlayerReady)
                return;

            analytics.SendVideoSetFrameInteractionEventAsync((int) frame).AsyncCall();
            SetFrame(frame, true);
        }

        public void JumpFrames(float deltaFrames)
        {
            // The step starts from the rounded-up frame, so a target of 12.2 moved by +1 lands on
            // 14.
            SetFrame(CurrentRoundedFrame + deltaFrames, true);
        }

        public void JumpToStart()
        {
            // The ensureValid flag reports the cut start as an enabled frame without checking
            // cutouts.
            SetFrame(ConvertFrameToCurrentQuality(VideoCutData.StartFrame), true, true);
        }

        public void JumpToEnd()
        {
            SetFrame(ConvertFrameToCurrentQuality(VideoCutData.EndFrame), true, true);
        }

        private void SetFrame(float frame, bool jump, bool ensureValid = false)
        {
            // Clamps to the loaded stream's frame range. A change smaller than 0.001 is dropped,
            // so no duplicate events are raised.
            frame = Mathf.Clamp(frame, 0f, CurrentVideoFrameCount - 1);

            if (Mathf.Abs(frame - TargetFrame) < 0.001f)
                return; // jump to next frame is making no progress

            TargetFrame = frame;

            if (jump)
                playTargetFrame = TargetFrame; // only allow continuous playback
            
            player.SetTargetFrame((int) TargetFrame, jump);
            // The enabled check converts the displayed frame back to full-resolution frames,
            // because cutouts are stored in that scale.
            CurrentFrameChanged?.Invoke(CurrentRoundedFrame,  ensureValid || VideoCutData.IsFrameEnabled((int)ConvertFrameToHighQuality(CurrentRoundedFrame)));
            
            analytics.SendVideoSetFrameInteractionEventAsync((int)TargetFrame);
        }

        /// <summary>
        /// Used at 60 until the first completed open sets the real rate.
        /// </summary>
        private float currentVideoFrameRate = 60f;

        private float playbackRatio = 1f;

        private void Update()
        {
            if (!isPlayerReady)
                return; // playback not yet initialised, nothing available (e.g. CurrentFrame, VideoCutData)
            
            // auto save if required
            if (VideoCutData.LastChangeTime is { } && Time.time - VideoCutData.LastChangeTime > 1)
            {
                VideoCutDataNeedsSave?.Invoke();
            }
            

            if (!IsPlaying)
                return; // don't do anything while we're not playing
            
            
            // Waits while the player is still carrying out a jump, so the position does not move
            // until the seek lands.
            if (player.IsJumping)
                return;

            // Frames to advance this tick. For example, 0.016 s at 30 fps and double speed gives
            // 0.96 frames.
            var diff = Time.deltaTime * currentVideoFrameRate * playbackRatio;

            // never got behind target frame (required for seeking)
            var newFrame = Mathf.Max(TargetFrame, playTargetFrame + diff);
            var expected = Mathf.CeilToInt(newFrame);

            playTargetFrame = newFrame;

            // Holds the accumulator at most one frame ahead of the frame the player has actually
            // shown, so slow decoding is not outrun.
            if (playTargetFrame - player.CurrentFrame > 1)
                playTargetFrame = player.CurrentFrame + 1;
            

            // Playback stops at the cut end rather than at the end of the stream.
            if (newFrame > ConvertFrameToCurrentQuality(VideoCutData.EndFrame))
            {
                newFrame = ConvertFrameToCurrentQuality(VideoCutData.EndFrame);
                playTargetFrame = newFrame;
                IsPlaying = false;
                log.Warn("playback stop, end of video");
                PlayStateChanged?.Invoke(false);
            }
                

            var jump = false;
            var fixedFrame = GetNextEnabledFrame(newFrame);

            // Treated as a jump only when skipping cutouts moved the frame away from its
            // rounded-up position. For example, 101.3 inside a cutout of 100–150 becomes 151 and
            // is not 102.
            if (Math.Abs(fixedFrame - expected) > 0.1f)
            {
                newFrame = fixedFrame;
                playTargetFrame = newFrame;
                jump = true;
            }

            SetFrame(newFrame, jump, true);
        }

        /// <summary>
        /// Clamps into the cut range and moves a frame inside a cutout to one past that cutout's
        /// end. Each cutout is checked once, in list order.
        /// </summary>
        private float GetNextEnabledFrame(float newFrame)
        {
            float startFrame = ConvertFrameToCurrentQuality(VideoCutData.StartFrame);
            float endFrame = ConvertFrameToCurrentQuality(VideoCutData.EndFrame);
            if (newFrame < startFrame)
                newFrame = startFrame;

            if (newFrame >= endFrame)
                return endFrame;

            foreach (var area in VideoCutData.CutoutAreas)
            {
                float areaStart = ConvertFrameToCurrentQuality(area.StartFrame);
                float areaEnd = ConvertFrameToCurrentQuality(area.EndFrame);
                if (newFrame >= areaStart && newFrame <= areaEnd)
                    newFrame = Math.Max(newFrame, areaEnd + 1);
            }

            return newFrame;
        }

        public void TestAllCutoutAreas()
        {
            // Validation uses the frame rate of the stream currently loaded.
            videoCutDataValidator.TestAllCutoutAreas(VideoCutData, this.currentVideoFrameRate);
        }

        public void LookForStandingAreas()
        {
            StandingAreas = videoCutDataValidator.LookForStandingAreas(this.currentVideoFrameRate);
        }

        public void TestStandingAreasCutouts()
        {
            videoCutDataValidator.TestStandingAreasCutouts(VideoCutData, StandingAreas);
        }
    }
}
