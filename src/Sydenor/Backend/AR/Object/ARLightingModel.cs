/*
 * Lighting key point holding four values, which CreateLightingData turns into an ARLightingData.
 * Backup builds a new model and fills it through Restore, so both copy the same fields: position
 * data via CopyPositionFrom and the four lighting values. BaseBackup lets code that knows only
 * ARPositionedObject, such as the key point subcontrollers, copy it.
 */
using SydenorLib.AR;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Light intensity key point (values 0..1 as in <see cref="ARLightingData"/>).
    /// </summary>
    public class ARLightingModel : ARPositionedObject
    {
        public float Intensity { get; set; }
        public float ShadowStrength { get; set; }
        public float Temperature { get; set; }
        public float Ambient { get; set; }

        public ARLightingData CreateLightingData()
        {
            return new ARLightingData
            {
                Intensity = Intensity,
                ShadowStrength = ShadowStrength,
                Temperature = Temperature,
                Ambient = Ambient,
            };
        }

        public ARLightingModel Backup()
        {
            var copy = new ARLightingModel();
            copy.Restore(this);
            return copy;
        }

        public void Restore(ARLightingModel other)
        {
            CopyPositionFrom(other);
            Intensity = other.Intensity;
            ShadowStrength = other.ShadowStrength;
            Temperature = other.Temperature;
            Ambient = other.Ambient;
        }

        public override ARPositionedObject BaseBackup() => Backup();
    }
}
