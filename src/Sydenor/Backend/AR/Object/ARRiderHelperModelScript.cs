namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// The virtual rider helper; keeps whether the rider is pedalling (the engine draws no animation).
    /// </summary>
    public class ARRiderHelperModelScript : ARModelScript
    {
        /// <summary>
        /// Set through ARRiderHelperModel.SetPedalling.
        /// </summary>
        public bool Pedalling { get; set; }
    }
}
