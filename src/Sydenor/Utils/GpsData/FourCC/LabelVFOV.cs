namespace Sydenor.Utils.GpsData.FourCC
{
    /// <summary>VFOV: the lens mode a GoPro recorded with.</summary>
    public static class LabelVFOV
    {
        public enum GoProVFOV
        {
            /// <summary>
            /// First member, so a default value reads as Unknown.
            /// </summary>
            Unknown,
            Liner,
            Wide,
            HyperView,
            SuperView
        }
    }
}
