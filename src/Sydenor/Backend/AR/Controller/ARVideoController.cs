/*
 * Wraps an SXPlayer component for the AR editor. It opens one of the project's video qualities and
 * lets callers await the open through a TaskCompletionSource that the player's open-completed
 * event resolves. When an open fails under hardware acceleration, it retries without it. Frame
 * numbers in both directions are scaled by the ratio of the player's frame rate to 29.97, so
 * callers work in a 29.97 fps frame space. Awake must run before the other members, since it
 * creates the player and subscribes to its events. Quality indices index the project's video list,
 * while the preferred-quality index saved in settings indexes a fixed resolution table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using UnityEngine;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;
using SydenorLib.Video.SXPlayer;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Video;
using Sydenor.UI.Analytics;
using Debug = UnityEngine.Debug;

namespace Sydenor.Backend.AR.Controller
{
    public class ARVideoController : MonoBehaviour
    {
        /// <summary>
        /// 2K video quality.
        /// </summary>
        public const int VideoQuality2K = 0;

        /// <summary>
        /// Full HD (1080p) video quality.
        /// </summary>
        public const int VideoQualityFullHD = 1;

        /// <summary>
        /// HD (720p) video quality.
        /// </summary>
        public const int VideoQualityHD = 2;

        /// <summary>
        /// SD (540p) video quality.
        /// </summary>
        public const int VideoQualitySD = 3;

        /// <summary>
        /// Sentinel frame value that passes through frame conversion unscaled. int.MinValue is
        /// exactly representable as a float, so the equality checks below are reliable.
        /// </summary>
        private const float FrameOnFalse = int.MinValue;

        /// <summary>
        /// Indexed by the preferred-quality index constants above: 0 is 1440, 1 is 1080, 2 is 720
        /// and 3 is 540.
        /// </summary>
        private static readonly int[] PreferredQualities =
        {
            1440,
            1080,
            720,
            540
        };

        /// <summary>
        /// Display names for known resolutions. GetQualityName falls back to the height followed by
        /// p for any other resolution.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, string> VideoQualityNameMap = new Dictionary<int, string>
        {
            { 1440, "1440p 2K" },
            { 1080, "1080p HD" },
            { 720, "720p" },
            { 540, "540p" }
        };

        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        private SXPlayer sxPlayer;
        private TaskCompletionSource<bool> loadingTask;
        private AppSettingsManager settingsManager;
        private int currentVideoQuality;
        private IUiAnalyticsManager analytics;
        private ProjectVideoSelection videos = ProjectVideoSelection.None;
        private double frameRateScale = 1d;

        /// <summary>
        /// Names come in the project's video order, so a position in this list is the qualityIndex
        /// that SwitchVideoQuality expects.
        /// </summary>
        public IReadOnlyList<string> VideoQualityNames =>
            videos.Videos.Select(v => GetQualityName(v.Quality)).ToList();

        // Tady dejme v dekstop verzi default na HD aby NVIDIA karty na storim
        // media foundation na převratně nízké rozlišení, jelikož dojde k hw dekodu 
        // a je potřeba dodekódovat zbytek stejně, čili se ztratí jakákoliv optimalizace.
        // Proto někuám vyšší kvalita, je pak více pravděpodobné že použije ffmpeg a vyhneme se
        // časté neshodě podvzorkováních.
        public static int DefaultQualityIndex => VideoQualityHD;

        public int CurrentQualityIndex => currentVideoQuality;

        public static int GetPreferredQuality(int preferredQualityIndex)
        {
            // Out-of-range indices are clamped rather than rejected: -1 gives 1440 and 7 gives
            // 540.
            return PreferredQualities[Math.Clamp(preferredQualityIndex, 0, PreferredQualities.Length - 1)];
        }

        public static int GetPreferredQualityIndex(int quality)
        {
            // Returns -1 for a height missing from the table, such as 2160.
            return Array.IndexOf(PreferredQualities, quality);
        }

        /// <summary>
        /// Once a video with a positive rate is open, this always comes out at 29.97. Before that,
        /// the scale is 1 and the player's own rate is returned.
        /// </summary>
        public double FrameRate => sxPlayer.FrameRate / frameRateScale;

        /// <summary>
        /// Desired frame to be decoded.
        /// </summary>
        public float TargetFrame => FromVideoFrame(sxPlayer.TargetFrame);

        /// <summary>
        /// Current frame in player.
        /// </summary>
        public float CurrentFrame => FromVideoFrame(sxPlayer.CurrentFrame);
        
        public void SetOutputResolution(Vector2Int outputSize)
        {
            sxPlayer.OutputSize = outputSize;
        }

        /// <summary>
        /// Resolves its services from the IoC container and throws if either is missing. It then
        /// creates the player, subscribes to its open and reopen events, and sets its rendering
        /// options, including a forced seek after each open.
        /// </summary>
        void Awake()
        {
            settingsManager = Caliburn.Micro.IoC.Get<AppSettingsManager>() ?? throw new InvalidOperationException("AppSettingsManager cannot be initialized.");
            analytics = Caliburn.Micro.IoC.Get<IUiAnalyticsManager>() ?? throw new InvalidOperationException("AppSettingsManager cannot be initialized.");

            sxPlayer = gameObject.AddComponent<SXPlayer>();
            sxPlayer.VideoOpenCompleted += OnVideoOpenCompleted;
            sxPlayer.VideoReopenNeeded += OnVideoReopenNeeded;
            sxPlayer.RenderMode = SXPlayerRenderMode.ShowVideo;
            sxPlayer.UpdateTextureMode = SXPlayerUpdateTextureMode.AfterDriverPresentAsync;
            sxPlayer.ForceSeekAfterVideoOpen = true;
        }

        /// <summary>
        /// Switches to the video with given quality index.
        /// </summary>
        public async Task SwitchVideoQuality(int qualityIndex)
        {
            // The index is checked against the project's own video list, not against the fixed
            // resolution table.
            if (qualityIndex < 0 || qualityIndex >= videos.Videos.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(qualityIndex));
            }

            // This is -1 when the chosen video's resolution is not in the table. Such a choice is
            // reported to analytics but not saved as a preference.
            var preferredQualityIndex = GetPreferredQualityIndex(videos.Videos[qualityIndex].Quality);
            // Fire-and-forget: the analytics send is not awaited, so switching does not wait on
            // it.
            analytics.SendVideoQualityInteractionEventAsync(preferredQualityIndex)
                .AsyncCall();

            if (sxPlayer == null)
            {
                throw new InvalidOperationException("Player is not initialized.");
            }

            currentVideoQuality = qualityIndex;
            if (preferredQualityIndex >= 0)
            {
                settingsManager.Save(s => s.PreferredQuality = preferredQualityIndex);
            }

            // Completes when OnVideoOpenCompleted resolves or faults the pending task, after any
            // retry without hardware acceleration.
            StartVideoOpen(videos.Videos[qualityIndex]);

            loadingTask = new TaskCompletionSource<bool>();
            await loadingTask.Task;
        }

        public async Task OpenVideoAsync(ProjectVideoSelection videos, int videoIndex, CancellationToken ct = default)
        {
            this.videos = videos;
            this.currentVideoQuality = videoIndex;
            // The shader variant follows the selection's generation and is set before opening.
            sxPlayer.ShaderVariant = SXPlayerShaderVariantUtils.ForGeneration(videos.Generation);
            await OpenVideoInternalAsync(videos.Videos[videoIndex], ct);
        }

        public async Task CloseVideoAsync()
        {
            await sxPlayer.CloseVideoAsync();
        }


        /// <summary>
        /// Sets desired frame which should be decoded.
        /// </summary>
        public void SetTargetFrame(float frame, bool jump = false)
        {
            sxPlayer.SetTargetFrame(ToVideoFrame(frame), jump);
        }

        public void UpdateTexture()
        {
            sxPlayer.UpdateTexture();
        }

        private async Task OpenVideoInternalAsync(RouteVideoData video, CancellationToken ct = default)
        {
            // Cancelling the token closes the video. The registration is disposed when the open
            // finishes, so a later cancellation no longer closes anything.
            var ctr = ct.Register(() => { CloseVideoAsync(); });
            try
            {
                loadingTask = new TaskCompletionSource<bool>();
                StartVideoOpen(video);
                await loadingTask.Task;
            }
            finally
            {
                ctr.Dispose();
            }
        }

        private void StartVideoOpen(RouteVideoData video)
        {
            // The optical-flow magnitude limit comes from the video data and is set before each
            // open, retries excluded.
            sxPlayer.PolarMaxMagnitude = video.OpticalFlowMaxCodedMagnitude;
            sxPlayer.OpenVideoAsync(video.Url);
        }

        private float FromVideoFrame(float frame)
        {
            if (frame == FrameOnFalse)
            {
                return frame;
            }

            return (float)(frame / frameRateScale);
        }

        private float ToVideoFrame(float frame)
        {
            if (frame == FrameOnFalse)
            {
                return frame;
            }

            return (float)(frame * frameRateScale);
        }

        /// <summary>
        /// For example, 2160 is not in the map and becomes "2160p".
        /// </summary>
        private static string GetQualityName(int quality)
        {
            if (VideoQualityNameMap.TryGetValue(quality, out string qualityName))
            {
                return qualityName;
            }
            else
            {
                return $"{quality}p";
            }
        }

        /// <summary>
        /// Three outcomes: success prepares playback, cancellation faults the waiting task with
        /// OperationCanceledException, and other failures either retry or fault it.
        /// </summary>
        private void OnVideoOpenCompleted(SXPlayer sxPlayer, Exception ex)
        {
            if (ex == null)
            {
                PrepareVideoPlayback();
            }
            else
            {
                if (ex is OperationCanceledException)
                {
                    Log.Info("SXPlayer video open cancelled.");
                    loadingTask?.SetException(new OperationCanceledException());
                    // The field is cleared so that later events do not touch a task that has
                    // already finished.
                    loadingTask = null;
                }
                else
                {
                    SXPlayerVideoOpenParameters parameters = sxPlayer.VideoOpenParameters;
                    HWDeviceRelated hwDeviceRelated = SXPlayerHelper.GetHWDeviceRelated(ex);

                    // Retries only when hardware acceleration was in use and the error is not
                    // classed as SamePlatform. loadingTask is left pending, so the waiting caller
                    // completes on the retry's own completion event.
                    if (parameters != null && parameters.UseHardwareAcceleration &&
                        hwDeviceRelated != HWDeviceRelated.SamePlatform)
                    {
                        Log.Warn($"SXPlayer video open failed. Video URL: {parameters.VideoUrl}, HW acceleration: {parameters.UseHardwareAcceleration}, reason: {ex.Message}");
                        Log.Info("Reopening video without HW acceleration...");

                        sxPlayer.OpenVideoAsync(parameters.VideoUrl, false);
                    }
                    else
                    {
                        // ElementAtOrDefault yields null instead of throwing when the current
                        // index has no name.
                        Log.Error($"SXPlayer video open failed. Quality {VideoQualityNames.ElementAtOrDefault(currentVideoQuality)}, video URL: {parameters?.VideoUrl}, HW acceleration: {parameters?.UseHardwareAcceleration}, reason: {ex.Message}");

                        loadingTask?.TrySetException(new Exception("SXPlayer video open failed"));
                        loadingTask = null;
                    }
                }
            }
        }

        /// <summary>
        /// The player asks for a reopen; the video is opened again without hardware acceleration.
        /// No pending task is touched here.
        /// </summary>
        private void OnVideoReopenNeeded(SXPlayer sxPlayer)
        {
            SXPlayerVideoOpenParameters parameters = sxPlayer.VideoOpenParameters;

            Log.Warn($"SXPlayer video reopen needed. Video URL: {parameters.VideoUrl}, HW acceleration: {parameters.UseHardwareAcceleration}.");
            Log.Info("Reopening video without HW acceleration...");

            sxPlayer.OpenVideoAsync(parameters.VideoUrl, false);
        }

        private void PrepareVideoPlayback()
        {
            try
            {
                // A 59.94 fps video gives a scale of 2, so video frame 60 maps to frame 30. A rate
                // of zero or below leaves a scale of 1.
                frameRateScale = sxPlayer.FrameRate > 0 ? sxPlayer.FrameRate / 29.97f : 1;

                sxPlayer.PreparePlayback();

                // The awaiting caller succeeds only after PreparePlayback returns. An exception
                // from it faults the task instead, and the finally clears the field either way.
                loadingTask?.SetResult(true);
            }
            catch (Exception ex)
            {
                loadingTask?.SetException(ex);
            }
            finally
            {
                loadingTask = null;
            }
        }
    }
}
