namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// A key point placed on the route at a video frame.
    /// </summary>
    public abstract class ARPositionedObject : ARObject, IHaveCachedDistance
    {
        public float Frame { get; set; }

        public float DistanceOnRoute { get; set; }

        /// <summary>
        /// Frame shown while the point is being dragged; null when not dragged.
        /// </summary>
        public float? TemporaryFrame { get; set; }

        /// <summary>
        /// While the point is dragged the preview frame wins, so it is drawn where the user holds
        /// it.
        /// </summary>
        public float GetCorrectFrame() => TemporaryFrame ?? Frame;

        public abstract ARPositionedObject BaseBackup();

        /// <summary>
        /// Also copies Id, Name and the offsets through CopyBaseFrom.
        /// </summary>
        protected void CopyPositionFrom(ARPositionedObject other)
        {
            CopyBaseFrom(other);
            Frame = other.Frame;
            DistanceOnRoute = other.DistanceOnRoute;
        }
    }
}
