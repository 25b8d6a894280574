/*
 * Plays several videos as one continuous timeline: one SXPlayer component per URL is added to this
 * GameObject, and a global frame number is mapped to the player that holds it plus a local frame.
 * OnVideoOpenCompleted marks players ready and, once every one is, sums their frame counts and
 * raises VideoOpenCompleted; most properties forward to the current player and return defaults
 * before then. SetTargetFrame picks and feeds the current player, handing it the shared output
 * texture. StartWarmUp and Update first render frame 0 of every other player into that texture,
 * then the current player's start frame, refusing other commands meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using SydenorLib.Logging;
using SydenorLib.Video.SXPlayer;
using UnityEngine;
using ILogger = NLog.ILogger;

namespace Sydenor.UI.Player
{
    public class UGCPlayer : MonoBehaviour
    {
        private enum WarmUpState
        {
            NotWarmingUp,
            WarmingUpNonCurrentPlayers,
            WarmingUpCurrentPlayer
        }

        /// <summary>
        /// Sentinel for no target or current frame, compared with == both here and against the
        /// players' CurrentFrame during warm-up.
        /// </summary>
        private const float UNSET = int.MinValue;
        
        /// <summary>
        /// players and ready are parallel lists in URL order; ready[i] belongs to players[i], and
        /// that order is the order on the timeline.
        /// </summary>
        private readonly List<SXPlayer> players = new();
        private readonly List<bool> ready = new();
        private bool videoOpenCalled;
        private bool allVideosReady;
        /// <summary>
        /// Sum of all players' frame counts, set once all are ready.
        /// </summary>
        private int frameCount;
        private bool videoOpenCancelled;
        private bool videoOpenFailed;
        /// <summary>
        /// Index of the player that owns the output texture and receives seeks, or -1 until
        /// SetTargetFrame or StartWarmUp chooses one; the two fields below give its first global
        /// frame and its frame count.
        /// </summary>
        private int currentPlayerIndex = -1;
        private int currentPlayerStartFrame;
        private int currentPlayerFrameCount;
        private RenderTexture outputTexture;
        /// <summary>
        /// Last requested global frame, unclamped; stored even before the videos are ready so
        /// OnVideoOpenCompleted can apply it then.
        /// </summary>
        private float targetFrame = UNSET;
        private WarmUpState warmUpState;
        private Action onWarmedUp;

        public event Action<UGCPlayer, Exception> VideoOpenCompleted;

        #region Public - Global

        public bool IsPlaybackPrepared =>
            allVideosReady && players.All(p => p.IsPlaybackPrepared);

        public bool IsFrameRendered =>
            allVideosReady && currentPlayerIndex != -1 && players[currentPlayerIndex].IsFrameRendered;

        public Vector2Int FrameSize
        {
            get
            {
                if (!allVideosReady)
                    return Vector2Int.zero;
                if (players.Count == 0)
                    return Vector2Int.zero;
                // Before any player is current, the first video's size is reported.
                if (currentPlayerIndex == -1)
                    return players[0].FrameSize;
                return players[currentPlayerIndex].FrameSize;
            }
        }

        public long FrameCount => allVideosReady ? frameCount : 0;

        public double FrameRate =>
            allVideosReady && currentPlayerIndex != -1 ? players[currentPlayerIndex].FrameRate : 0;

        public bool IsHardwareAccelerated =>
            allVideosReady && currentPlayerIndex != -1 && players[currentPlayerIndex].IsHardwareAccelerated;

        public int CachedPacketCount =>
            allVideosReady && currentPlayerIndex != -1 ? players[currentPlayerIndex].CachedPacketCount : 0;

        public bool HasOpticalFlow =>
            allVideosReady && currentPlayerIndex != -1 && players[currentPlayerIndex].HasOpticalFlow;

        #endregion

        #region Public - Status

        public float TargetFrame => targetFrame;

        /// <summary>
        /// Global frame is the player's start plus its local frame: with players of 100 and 50
        /// frames and the second at local frame 10, this is 110.
        /// </summary>
        public float CurrentFrame => allVideosReady && currentPlayerIndex != -1
            ? currentPlayerStartFrame + players[currentPlayerIndex].CurrentFrame
            : UNSET;

        public bool IsJumping => allVideosReady && currentPlayerIndex != -1 && players[currentPlayerIndex].IsJumping;

        #endregion

        #region Public - Playback

        public float PlaybackSpeed =>
            allVideosReady && currentPlayerIndex != -1
                ? players[currentPlayerIndex].PlaybackSpeed
                : 0;

        #endregion

        #region Public - Rendering

        public SXPlayerRenderMode RenderMode =>
            allVideosReady && currentPlayerIndex != -1
                ? players[currentPlayerIndex].RenderMode
                : SXPlayerRenderMode.Raw;

        public RenderTexture OutputTexture
        {
            get => outputTexture;
            set
            {
                if (outputTexture == value)
                    return;

                if (warmUpState != WarmUpState.NotWarmingUp)
                {
                    Log.Warn("OutputTexture cannot be changed while warming up.");
                    return;
                }

                outputTexture = value;

                // Only the current player gets the texture; others receive it when SetTargetFrame
                // makes them current.
                if (allVideosReady && currentPlayerIndex != -1)
                    players[currentPlayerIndex].OutputTexture = value;
            }
        }

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Starts closing without awaiting, so the players may still be closing when OnDestroy
        /// returns.
        /// </summary>
        protected virtual void OnDestroy()
        {
            Log.Info("UGCPlayer.OnDestroy");

            CloseVideoAsync();
        }

        #endregion

        #region Public - Input

        /// <summary>
        /// Allowed once until CloseVideoAsync resets the flag; a second call logs and returns
        /// false. Each URL gets its own component and its open is started in list order. An empty
        /// list returns true, but no open ever completes, so the player never becomes ready.
        /// </summary>
        public bool OpenVideoAsync(List<string> videoUrls, bool useHardwareAcceleration = true)
        {
            if (videoOpenCalled)
            {
                Log.Warn("UGCPlayer video open already called.");
                return false;
            }

            videoOpenCalled = true;

            foreach (var url in videoUrls)
            {
                var player = gameObject.AddComponent<SXPlayer>();
                players.Add(player);
                ready.Add(false);

                player.VideoOpenCompleted += OnVideoOpenCompleted;
                player.VideoReopenNeeded += OnVideoReopenNeeded;
                player.OpenVideoAsync(url, useHardwareAcceleration);
            }

            return true;
        }

        /// <summary>
        /// Handlers are removed before closing so events from closing players no longer reach this
        /// object, and components are destroyed only after every close task finishes. All fields
        /// then return to their initial values, which lets OpenVideoAsync run again.
        /// </summary>
        public async Task CloseVideoAsync()
        {
            warmUpState = WarmUpState.NotWarmingUp;

            var tasks = new List<Task>();
            foreach (var player in players)
            {
                player.VideoOpenCompleted -= OnVideoOpenCompleted;
                player.VideoReopenNeeded -= OnVideoReopenNeeded;
                tasks.Add(player.CloseVideoAsync());
            }

            await Task.WhenAll(tasks);

            // The null check uses Unity's comparison, which is also true for components already
            // destroyed elsewhere.
            foreach (var player in players)
                if (player != null)
                    Destroy(player);

            players.Clear();
            ready.Clear();

            videoOpenCalled = false;
            allVideosReady = false;
            frameCount = 0;
            videoOpenCancelled = false;
            videoOpenFailed = false;
            currentPlayerIndex = -1;
            currentPlayerStartFrame = 0;
            currentPlayerFrameCount = 0;
            targetFrame = UNSET;

            outputTexture = null;
        }

        public void PreparePlayback()
        {
            if (!allVideosReady)
                return;

            if (warmUpState != WarmUpState.NotWarmingUp)
            {
                Log.Warn("PreparePlayback cannot be called while warming up.");
                return;
            }

            foreach (var player in players)
                if (!player.IsPlaybackPrepared)
                    player.PreparePlayback();
        }

        /// <summary>
        /// Warm-up refuses this call. The target is stored before clamping to 0..frameCount-1. With
        /// players of 100 and 50 frames, frame 120 is outside player 0's range 0-99, so the loop
        /// moves to start 100 and selects player 1 at local frame 20; frame 200 clamps to 149.
        /// </summary>
        public void SetTargetFrame(float frame, bool jump = false)
        {
            if (warmUpState != WarmUpState.NotWarmingUp)
            {
                Log.Warn("SetTargetFrame cannot be called while warming up.");
                return;
            }

            targetFrame = frame;

            if (!allVideosReady)
                return;

            if (frame < 0)
                frame = 0;
            else if (frame >= frameCount)
                frame = frameCount - 1;

            // A frame inside the current player's range is forwarded without switching.
            if (currentPlayerIndex != -1 && currentPlayerStartFrame <= frame &&
                frame < currentPlayerStartFrame + currentPlayerFrameCount)
            {
                players[currentPlayerIndex].SetTargetFrame(frame - currentPlayerStartFrame,
                    jump);
                return;
            }

            var startFrame = 0;
            for (var index = 0; index < players.Count; index++)
            {
                if (startFrame <= frame && frame < startFrame + players[index].FrameCount)
                {
                    // The previous player is detached so only one player draws into the output
                    // texture.
                    if (currentPlayerIndex != -1)
                        players[currentPlayerIndex].OutputTexture = null;

                    currentPlayerIndex = index;
                    currentPlayerStartFrame = startFrame;
                    currentPlayerFrameCount = (int) players[index].FrameCount;
                    players[currentPlayerIndex].OutputTexture = outputTexture;
                    players[currentPlayerIndex].SetTargetFrame(frame - currentPlayerStartFrame,
                        jump);
                    break;
                }

                startFrame += (int) players[index].FrameCount;
            }
        }

        public void ForceSeek()
        {
            if (!allVideosReady || currentPlayerIndex == -1)
                return;
            
            if (warmUpState != WarmUpState.NotWarmingUp)
            {
                Log.Warn("ForceSeek cannot be called while warming up.");
                return;
            }
            
            players[currentPlayerIndex].ForceSeek();
        }

        /// <summary>
        /// Requires ready videos, no warm-up in progress, at least one player and no current player
        /// yet; the last two throw. It keeps the given texture and callback, then picks the player
        /// containing startFrame as current.
        /// </summary>
        public void StartWarmUp(int startFrame, RenderTexture outputTexture, Action onWarmedUp)
        {
            if (!allVideosReady)
                return;

            if (warmUpState != WarmUpState.NotWarmingUp)
            {
                Log.Warn("StartWarmUp cannot be called while warming up.");
                return;
            }

            if (players.Count == 0)
                throw new Exception("StartWarmUp cannot be called when there are no players.");
            if (currentPlayerIndex != -1)
                throw new Exception("StartWarmUp cannot be called after SetTargetFrame.");

            warmUpState = WarmUpState.WarmingUpNonCurrentPlayers;
            this.outputTexture = outputTexture;
            this.onWarmedUp = onWarmedUp;

            var playersStartFrame = 0;
            for (var index = 0; index < players.Count; index++)
            {
                if (playersStartFrame <= startFrame &&
                    startFrame < playersStartFrame + players[index].FrameCount)
                {
                    currentPlayerIndex = index;
                    currentPlayerStartFrame = playersStartFrame;
                    currentPlayerFrameCount = (int) players[index].FrameCount;
                }

                playersStartFrame += (int) players[index].FrameCount;
            }

            targetFrame = startFrame;

            // A single player has no others to warm, so it goes straight to the current-player
            // phase; otherwise every other player seeks local frame 0 into the texture while the
            // current one is detached.
            if (players.Count == 1)
            {
                warmUpState = WarmUpState.WarmingUpCurrentPlayer;
                players[currentPlayerIndex].OutputTexture = outputTexture;
                players[currentPlayerIndex].SetTargetFrame(targetFrame - currentPlayerStartFrame,
                    false);
            }
            else
            {
                players[currentPlayerIndex].OutputTexture = null;
                for (var index = 0; index < players.Count; index++)
                    if (index != currentPlayerIndex)
                    {
                        var player = players[index];
                        player.OutputTexture = outputTexture;
                        player.SetTargetFrame(0, false);
                    }
            }
        }

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Advances warm-up once per frame; nothing happens when not warming up.
        /// </summary>
        protected void Update()
        {
            switch (warmUpState)
            {
                case WarmUpState.WarmingUpNonCurrentPlayers:
                {
                    // Non-current players are checked in index order, and the loop stops at the
                    // first one not yet showing a frame. Reaching the last non-current index
                    // therefore means all of them are done: with 3 players that index is 2, or 1
                    // when the current player is 2.
                    for (var index = 0; index < players.Count; index++)
                        if (index != currentPlayerIndex)
                        {
                            if (players[index].IsFrameRendered &&
                                players[index].CurrentFrame != UNSET)
                            {
                                // All non-current players are ready to switch.
                                if (index == (currentPlayerIndex == players.Count - 1
                                        ? players.Count - 2
                                        : players.Count - 1))
                                {
                                    warmUpState = WarmUpState.WarmingUpCurrentPlayer;

                                    // Detaches the others, then gives the texture to the current
                                    // player and seeks it to its local start frame.
                                    for (var j = 0; j < players.Count; j++)
                                        if (j != currentPlayerIndex)
                                            players[j].OutputTexture = null;
                                    players[currentPlayerIndex].OutputTexture = outputTexture;
                                    players[currentPlayerIndex].SetTargetFrame(
                                        targetFrame - currentPlayerStartFrame, false);
                                }
                            }
                            else
                                break;
                        }

                    break;
                }

                case WarmUpState.WarmingUpCurrentPlayer:
                {
                    // Done when the current player shows the target's local frame within 0.001;
                    // for target 120 and start 100 it waits for local frame 20.
                    if (players[currentPlayerIndex].IsFrameRendered &&
                        Math.Abs(players[currentPlayerIndex].CurrentFrame -
                                 (targetFrame - currentPlayerStartFrame)) < 0.001f)
                    {
                        warmUpState = WarmUpState.NotWarmingUp;
                        // The callback is cleared after its single call.
                        onWarmedUp?.Invoke();
                        onWarmedUp = null;
                    }

                    break;
                }
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Handles one player's open result: success marks it ready, while cancellation and errors
        /// are reported through VideoOpenCompleted.
        /// </summary>
        private void OnVideoOpenCompleted(SXPlayer sxPlayer, Exception ex)
        {
            if (ex == null)
            {
                ready[players.IndexOf(sxPlayer)] = true;

                sxPlayer.RenderMode = SXPlayerRenderMode.Raw;

                // Completion is raised only when the last player becomes ready; if a reopen later
                // makes all ready again, it is raised again.
                if (ready.All(r => r))
                {
                    allVideosReady = true;
                    frameCount = (int) players.Sum(p => p.FrameCount);

                    // A target set before readiness is applied now, as a jump.
                    if (targetFrame != UNSET)
                        SetTargetFrame(targetFrame, true);

                    VideoOpenCompleted?.Invoke(this, null);
                }
            }
            else if (ex is OperationCanceledException)
            {
                // Several players may be cancelled; only the first is reported.
                if (!videoOpenCancelled)
                {
                    videoOpenCancelled = true;
                    Log.Info("UGCPlayer video open cancelled.");

                    VideoOpenCompleted?.Invoke(this, ex);
                }
            }
            else
            {
                // A failure with hardware acceleration retries that player without it; its ready
                // flag stays false, so readiness waits for the retry. A failure without it is
                // reported once, however many players fail.
                var parameters = sxPlayer.VideoOpenParameters;

                // Let's try once more without HW acceleration.
                if (parameters != null && parameters.UseHardwareAcceleration)
                {
                    Log.Warn(
                        $"UGCPlayer video open failed. Video URL: {parameters.VideoUrl}, HW acceleration: {parameters.UseHardwareAcceleration}, reason: {ex.Message}");
                    Log.Info("Reopening video without HW acceleration...");

                    sxPlayer.OpenVideoAsync(parameters.VideoUrl, false);
                }
                else if (!videoOpenFailed)
                {
                    videoOpenFailed = true;
                    Log.Error(
                        $"UGCPlayer video open failed. Video URL: {parameters?.VideoUrl}, HW acceleration: {parameters?.UseHardwareAcceleration}, reason: {ex.Message}");

                    VideoOpenCompleted?.Invoke(this, ex);
                }
            }
        }

        /// <summary>
        /// Handles a player that asks to be reopened: readiness, warm-up, target and current player
        /// are dropped, and the player reopens without hardware acceleration. When that open
        /// completes, the all-ready check runs again; no target is applied, because it was unset
        /// here.
        /// </summary>
        private void OnVideoReopenNeeded(SXPlayer sxPlayer)
        {
            var parameters = sxPlayer.VideoOpenParameters;
            Log.Warn(
                $"UGCPlayer video reopen needed. Video URL: {parameters.VideoUrl}, HW acceleration: {parameters.UseHardwareAcceleration}.");
            Log.Info("Reopening video without HW acceleration...");

            ready[players.IndexOf(sxPlayer)] = false;
            allVideosReady = false;
            warmUpState = WarmUpState.NotWarmingUp;
            targetFrame = UNSET;
            currentPlayerIndex = -1;

            sxPlayer.OpenVideoAsync(parameters.VideoUrl, false);
        }

        #endregion

        static readonly ILogger Log = SydenorLogger.GetLogger();
    }
}
