namespace Sydenor.Backend.Project.VideoEditing
{
    /// <summary>
    /// A removed part of the video: frames StartFrame..EndFrame (both included, high-res frames).
    /// The GPS check results are filled in by <see cref="VideoCutDataValidator.TestAllCutoutAreas"/>.
    /// </summary>
    public class CutoutArea
    {
        /// <summary>
        /// The bounds have internal setters so that only code in this assembly can move an area.
        /// </summary>
        public int StartFrame { get; internal set; }
        public int EndFrame { get; internal set; }

        public bool IsFaultCut { get; set; }
        public bool HasFaultGps { get; set; }
        public double Distance { get; set; }

        /// <summary>
        /// The constructor does not check that startFrame &lt;= endFrame.
        /// </summary>
        public CutoutArea(int startFrame, int endFrame)
        {
            StartFrame = startFrame;
            EndFrame = endFrame;
        }

        internal bool Contains(int frame)
        {
            // Both ends are inclusive, so area 10..19 contains frame 19.
            return StartFrame <= frame && frame <= EndFrame;
        }
    }
}
