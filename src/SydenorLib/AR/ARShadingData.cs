namespace SydenorLib.AR
{
    /// <summary>
    /// Light inside a shaded stretch of the route; <see cref="InShadow"/> null = the point does not switch the shade.
    /// </summary>
    public class ARShadingData
    {
        public static ARShadingData Default => new ARShadingData
        {
            Intensity = 0.3f,
            ShadowStrength = 0.2f,
            Temperature = 0.6f,
            Ambient = 0.8f,
            InShadow = false
        };

        public float Intensity { get; set; }

        public float ShadowStrength { get; set; }

        public float Temperature { get; set; }

        public float Ambient { get; set; }

        public bool? InShadow { get; set; }
    }
}
