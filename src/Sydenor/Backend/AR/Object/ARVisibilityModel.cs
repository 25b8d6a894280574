namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Visibility key point: how far ahead (m) the scene objects are shown.
    /// </summary>
    public class ARVisibilityModel : ARPositionedObject
    {
        public float Visibility { get; set; }

        public ARVisibilityModel Backup()
        {
            var copy = new ARVisibilityModel();
            copy.Restore(this);
            return copy;
        }

        /// <summary>
        /// Copies the position fields and the distance, so a backup is fully detached.
        /// </summary>
        public void Restore(ARVisibilityModel other)
        {
            CopyPositionFrom(other);
            Visibility = other.Visibility;
        }

        public override ARPositionedObject BaseBackup() => Backup();
    }
}
