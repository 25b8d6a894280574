/*
 * Maps GoProVFOV values to a display name and a float value; any member not listed gives "Unknown"
 * or 0.
 */
using static Sydenor.Utils.GpsData.FourCC.LabelVFOV;

namespace Sydenor.Utils
{
    public class FovDataConverter
    {
        public static string GetFovName(GoProVFOV fov)
        {
            return fov switch
            {
                GoProVFOV.Liner => "Linear",
                GoProVFOV.Wide => "Wide",
                GoProVFOV.HyperView => "HyperView",
                GoProVFOV.SuperView => "SuperView",
                _ => "Unknown",
            };
        }

        public static float GetFovValue(GoProVFOV fov)
        {
            // HyperView and SuperView share the same value.
            return fov switch
            {
                GoProVFOV.Liner => 90f,
                GoProVFOV.Wide => 130f,
                GoProVFOV.HyperView => 122f,
                GoProVFOV.SuperView => 122f,
                _ => 0f,
            };
        }
    }
}
