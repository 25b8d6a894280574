/*
 * Holds one standing stretch of video as start and end frames fixed at creation, plus a settable
 * flag saying whether a cutout fully covers it.
 */
namespace Sydenor.Backend.Project.VideoEditing
{
    public class VideoStandingData
    {
        public int StartFrame { get; private set; }
        public int EndFrame { get; private set; }

        public bool IsCutout { get; set; }

        public VideoStandingData(int startFrame, int endFrame)
        {
            StartFrame = startFrame;
            EndFrame = endFrame;
        }
    }
}
