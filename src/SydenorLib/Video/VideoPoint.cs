namespace SydenorLib.Video
{
    /// <summary>
    /// A route distance (meters) reached at a video time (seconds from the first video frame).
    /// </summary>
    public class VideoPoint
    {
        public float Distance { get; set; }

        public float Time { get; set; }
    }
}
