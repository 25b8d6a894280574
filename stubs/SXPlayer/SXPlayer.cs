// Stand-in for the native SXPlayer plugin (SydenorLib.Video.SXPlayer), renders nothing.
// Opens the real file (or URL) and reads its MP4 header on a worker thread, reports on the main thread,
// and keeps the position and play state: the current frame follows the target frame the caller sets,
// moving ahead with UnityEngine.Time as a decoder would; OutputTexture is only held.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace SydenorLib.Video.SXPlayer
{
    public class SXPlayer : MonoBehaviour
    {
        // The frame value the callers test for "no frame".
        private const float Unset = int.MinValue;

        // How many times faster than real time the current frame may catch up with a target ahead of it.
        private const float MaxDecodeSpeed = 16f;

        private int openVersion;
        private CancellationTokenSource opening;
        private bool isOpen;

        public event Action<SXPlayer, Exception> VideoOpenCompleted;

        // The native plugin raises it when its hardware decoder is lost; there is no such decoder here.
#pragma warning disable 67
        public event Action<SXPlayer> VideoReopenNeeded;
#pragma warning restore 67

        public SXPlayerVideoOpenParameters VideoOpenParameters { get; private set; }

        public double FrameRate { get; private set; }

        public long FrameCount { get; private set; }

        public Vector2Int FrameSize { get; private set; }

        public float TargetFrame { get; private set; } = Unset;

        public float CurrentFrame { get; private set; } = Unset;

        public bool IsPlaybackPrepared { get; private set; }

        public bool IsFrameRendered { get; private set; }

        public bool IsJumping { get; private set; }

        // Frames presented per second relative to the frame rate, measured over the last frame.
        public float PlaybackSpeed { get; private set; }

        // Nothing is decoded here, so no hardware decoder and no packet queue.
        public bool IsHardwareAccelerated => false;

        public int CachedPacketCount => 0;

        public bool HasOpticalFlow => isOpen && PolarMaxMagnitude.HasValue;

        public Vector2Int OutputSize { get; set; }

        public RenderTexture OutputTexture { get; set; }

        public SXPlayerRenderMode RenderMode { get; set; }

        public SXPlayerUpdateTextureMode UpdateTextureMode { get; set; }

        public bool ForceSeekAfterVideoOpen { get; set; }

        public SXPlayerShaderVariant ShaderVariant { get; set; }

        public double? PolarMaxMagnitude { get; set; }

        public void OpenVideoAsync(string url, bool useHardwareAcceleration = true)
        {
            int version = ++openVersion;
            opening?.Cancel();
            ResetVideo();
            VideoOpenParameters = new SXPlayerVideoOpenParameters(url, useHardwareAcceleration);

            var cts = new CancellationTokenSource();
            opening = cts;
            Task.Run(() => Mp4VideoInfo.Read(url, cts.Token), cts.Token)
                .ContinueWith(t => EngineHost.Post(() => OnVideoOpened(version, t)));
        }

        public Task CloseVideoAsync()
        {
            int version = ++openVersion;
            if (opening != null)
            {
                opening.Cancel();
                opening = null;
                EngineHost.Post(() =>
                {
                    if (version == openVersion)
                    {
                        VideoOpenCompleted?.Invoke(this, new OperationCanceledException("Video open cancelled."));
                    }
                });
            }

            ResetVideo();
            TargetFrame = Unset;
            return Task.CompletedTask;
        }

        public void PreparePlayback()
        {
            if (!isOpen)
            {
                throw new InvalidOperationException("No video is open.");
            }

            IsPlaybackPrepared = true;
        }

        public void SetTargetFrame(float frame, bool jump)
        {
            TargetFrame = frame;
            if (jump)
            {
                IsJumping = frame != Unset;
            }
        }

        public void ForceSeek()
        {
            IsJumping = TargetFrame != Unset;
        }

        public void UpdateTexture()
        {
            if (UpdateTextureMode != SXPlayerUpdateTextureMode.Automatic)
            {
                Present();
            }
        }

        private void Update()
        {
            if (UpdateTextureMode == SXPlayerUpdateTextureMode.Automatic)
            {
                Present();
            }
        }

        private void OnDestroy()
        {
            openVersion++;
            opening?.Cancel();
        }

        private void OnVideoOpened(int version, Task<Mp4VideoInfo> task)
        {
            if (version != openVersion)
            {
                return; // closed or reopened meanwhile
            }

            opening = null;
            Exception error = task.IsCanceled ? new OperationCanceledException() : task.Exception?.InnerException;
            if (error == null)
            {
                isOpen = true;
                FrameRate = task.Result.FrameRate;
                FrameCount = task.Result.FrameCount;
                FrameSize = task.Result.FrameSize;
                if (!ForceSeekAfterVideoOpen)
                {
                    TargetFrame = Unset;
                }

                IsJumping = TargetFrame != Unset;
            }

            VideoOpenCompleted?.Invoke(this, error);
        }

        // Brings the current frame to the target: at once after a jump or backwards, else no faster than the decoder would.
        private void Present()
        {
            if (!IsPlaybackPrepared || TargetFrame == Unset || FrameCount == 0)
            {
                return;
            }

            float target = Mathf.Clamp(TargetFrame, 0, FrameCount - 1);
            float previous = CurrentFrame;
            if (IsJumping || previous == Unset || target < previous)
            {
                CurrentFrame = target;
                PlaybackSpeed = 0;
            }
            else
            {
                float fps = (float)FrameRate;
                CurrentFrame = Mathf.Min(target, previous + Mathf.Max(1f, Time.deltaTime * fps * MaxDecodeSpeed));
                PlaybackSpeed = Time.deltaTime > 0 && fps > 0 ? (CurrentFrame - previous) / (Time.deltaTime * fps) : 0;
            }

            IsJumping = false;
            IsFrameRendered = true;
        }

        private void ResetVideo()
        {
            isOpen = false;
            FrameRate = 0;
            FrameCount = 0;
            FrameSize = Vector2Int.zero;
            CurrentFrame = Unset;
            IsPlaybackPrepared = false;
            IsFrameRendered = false;
            IsJumping = false;
            PlaybackSpeed = 0;
        }
    }
}
