namespace Sydenor.Utils.GpsData.FourCC
{
    /// <summary>One three-axis sample (GYRO, ACCL), raw values.</summary>
    public struct XYZData<T>
    {
        /// <summary>
        /// Generic so each stream keeps its own element type, unscaled.
        /// </summary>
        public T X { get; set; }
        public T Y { get; set; }
        public T Z { get; set; }
    }
}
