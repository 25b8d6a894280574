namespace Sydenor.Utils.GpsData.FourCC
{
    /// <summary>One Karma drone GPRI sample, raw values.</summary>
    public struct KarmaGpsData
    {
        /// <summary>
        /// Holds no time of its own; SYSTData supplies it.
        /// </summary>
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Alt { get; set; }
        public double Speed { get; set; }
    }
}
