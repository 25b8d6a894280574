namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// A model instance which stores cached sitance on the route
    /// </summary>
    public interface IHaveCachedDistance
    {
        /// <summary>
        /// Distance on the route
        /// </summary>
        float DistanceOnRoute { get; set; }

        /// <summary>
        /// Frame on the route
        /// </summary>
        float Frame { get; }
    }
}
