// Stand-in for the native SXPlayer plugin (SydenorLib.Video.SXPlayer), renders nothing.
// Synchronous probe of a video: frame rate, frame count and frame size from its MP4 header.
using System.Threading;
using UnityEngine;

namespace SydenorLib.Video.SXPlayer
{
    public class SXPlayerVideoChecker
    {
        private readonly string path;

        public SXPlayerVideoChecker(string path)
        {
            this.path = path;
        }

        public double FrameRate { get; private set; }

        public long FrameCount { get; private set; }

        public Vector2Int FrameSize { get; private set; }

        public void OpenVideo()
        {
            var info = Mp4VideoInfo.Read(path, CancellationToken.None);
            FrameRate = info.FrameRate;
            FrameCount = info.FrameCount;
            FrameSize = info.FrameSize;
        }
    }
}
