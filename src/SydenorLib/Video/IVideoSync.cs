namespace SydenorLib.Video
{
    /// <summary>
    /// Maps route distance (meters) to video frames and back.
    /// </summary>
    public interface IVideoSync
    {
        float LastVideoFrame { get; }

        float LastDistance { get; }

        float GetVideoFrameAtDistance(float distance);

        float GetDistanceForVideoFrame(float frame);
    }
}
