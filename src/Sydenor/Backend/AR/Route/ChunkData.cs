using Sydenor.Backend.AR.Object;

namespace Sydenor.Backend.AR.Route
{
    /// <summary>
    /// A terrain chunk with its intersector, ordered by route frame when holes are filled.
    /// </summary>
    public class ChunkData
    {
        public ChunkData(ModelIntersector modelIntersector)
        {
            this.modelIntersector = modelIntersector;
            // The same reference as the intersector's model, kept for direct access.
            model = modelIntersector.model;
        }

        public readonly ARModel model;
        public readonly ModelIntersector modelIntersector;
    }
}
