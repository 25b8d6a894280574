namespace SydenorLib.Video
{
    /// <summary>
    /// The video player service as the IoC container offers it; callers use no member of it.
    /// </summary>
    public interface IVideoPlayer
    {
    }
}
