namespace Sydenor.Utils.GpsData
{
    /// <summary>One gyroscope or accelerometer sample; Time in milliseconds from the start of the video.</summary>
    public class ImuPoint
    {
        public double Time { get; set; }
        /// <summary>
        /// X, Y and Z are one sample's three axis values.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
