using UnityEngine;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Sun direction key point: height (elevation) and azimuth in degrees.
    /// </summary>
    public class ARLightDirectionModel : ARPositionedObject
    {
        public float Height { get; set; }
        public float Azimuth { get; set; }

        /// <summary>
        /// The helper's child that marks the ground under the light arrow.
        /// </summary>
        public Transform GroundPoint { get; set; }

        /// <summary>
        /// A detached copy of the key point values.
        /// </summary>
        public ARLightDirectionModel Backup()
        {
            var copy = new ARLightDirectionModel();
            copy.Restore(this);
            return copy;
        }

        /// <summary>
        /// Copies only the values. GroundPoint belongs to the current helper and is left as it is.
        /// </summary>
        public void Restore(ARLightDirectionModel other)
        {
            CopyPositionFrom(other);
            Height = other.Height;
            Azimuth = other.Azimuth;
        }

        public override ARPositionedObject BaseBackup() => Backup();
    }
}
