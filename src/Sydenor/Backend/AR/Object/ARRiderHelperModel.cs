namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Virtual rider placed DistanceOffset metres ahead of the current frame (the main rider or one of the lane riders).
    /// </summary>
    public class ARRiderHelperModel : ARObject
    {
        /// <summary>
        /// True for the main rider and false for the lane riders.
        /// </summary>
        public bool IsMainRider { get; set; }
        public float DistanceOffset { get; set; }
        public bool AttachCollider { get; set; }
        public float Frame { get; set; }
        public float XOffset { get; set; }

        public void SetPedalling(bool pedalling)
        {
            // Does nothing unless the instance is a rider helper script.
            if (Instance is ARRiderHelperModelScript script)
            {
                script.Pedalling = pedalling;
            }
        }
    }
}
