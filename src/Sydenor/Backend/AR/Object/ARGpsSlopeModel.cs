namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Slope label shown above the trajectory between two GPS points.
    /// </summary>
    public class ARGpsSlopeModel : ARObject
    {
        public float Frame { get; set; }

        /// <summary>
        /// Grade as a ratio (0.05 = 5 %).
        /// </summary>
        public float Slope { get; set; }

        /// <summary>
        /// The label text is kept apart from Slope and is not derived from it here.
        /// </summary>
        public string SlopeText { get; set; }
    }
}
