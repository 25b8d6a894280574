using SydenorLib.AR;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Shade key point: the light inside a shaded stretch; InShadow true starts the shade, false ends it, null keeps it.
    /// </summary>
    public class ARShadingModel : ARLightingModel
    {
        public bool? InShadow { get; set; }

        public ARShadingData CreateShadingData()
        {
            return new ARShadingData
            {
                Intensity = Intensity,
                ShadowStrength = ShadowStrength,
                Temperature = Temperature,
                Ambient = Ambient,
                InShadow = InShadow,
            };
        }

        /// <summary>
        /// Hides ARLightingModel.Backup so that the shading type is returned.
        /// </summary>
        public new ARShadingModel Backup()
        {
            var copy = new ARShadingModel();
            copy.Restore(this);
            return copy;
        }

        public void Restore(ARShadingModel other)
        {
            // Copies the lighting values and position first, then the shade flag.
            base.Restore(other);
            InShadow = other.InShadow;
        }

        /// <summary>
        /// Returns a shading copy, so undo keeps InShadow.
        /// </summary>
        public override ARPositionedObject BaseBackup() => Backup();
    }
}
