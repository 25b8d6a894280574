namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Marker of the edit cursor, DistanceOffset metres ahead of the current frame.
    /// </summary>
    public class AREditDistanceHelperModel : ARObject
    {
        /// <summary>
        /// The frame the offset is measured from.
        /// </summary>
        public float Frame { get; set; }
        public float DistanceOffset { get; set; }
    }
}
