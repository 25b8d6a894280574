namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Barrier shown at the current visibility distance ahead of the rider.
    /// </summary>
    public class ARVisibilityBarrierHelperModel : ARObject
    {
        public float Frame { get; set; }
        /// <summary>
        /// Metres ahead of Frame at which the barrier stands.
        /// </summary>
        public float DistanceOffset { get; set; }
    }
}
