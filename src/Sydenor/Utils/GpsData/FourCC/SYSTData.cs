namespace Sydenor.Utils.GpsData.FourCC
{
    /// <summary>SYST: system time pair that times Karma GPRI samples.</summary>
    public struct SYSTData
    {
        /// <summary>
        /// Read-only once built; both parts are unsigned, so negative times can't be stored.
        /// </summary>
        public SYSTData(ulong seconds, ulong milliseconds)
        {
            Seconds = seconds;
            Milliseconds = milliseconds;
        }

        public ulong Seconds { get; }
        public ulong Milliseconds { get; }
    }
}
