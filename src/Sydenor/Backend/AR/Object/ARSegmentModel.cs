using Sydenor.Backend.AR.Controller;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Start or finish gate of a climb, sprint or rolling segment.
    /// </summary>
    public class ARSegmentModel : ARObject
    {
        public float Frame { get; set; }
        /// <summary>
        /// Chooses the prefab the gate is built from.
        /// </summary>
        public ARModelType PrefabType { get; set; }
    }
}
