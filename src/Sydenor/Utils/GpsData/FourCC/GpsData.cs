namespace Sydenor.Utils.GpsData.FourCC
{
    /// <summary>One GPS5 or GPS9 sample, raw (unscaled) values; the GPS9-only fields stay 0 for GPS5.</summary>
    public struct GpsData
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Alt { get; set; }
        public double Speed { get; set; }
        /// <summary>
        /// Together with Milliseconds this gives the GPS9 sample time; both stay 0 for GPS5.
        /// </summary>
        public double DaysSince2000 { get; set; }
        public double Milliseconds { get; set; }
        public double DOP { get; set; }
        public int FIX { get; set; }
    }
}
