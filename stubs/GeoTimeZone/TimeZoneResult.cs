// Replacement for the GeoTimeZone package (not served by any registry here), written from its callers.
namespace GeoTimeZone
{
    public class TimeZoneResult
    {
        public TimeZoneResult(string result)
        {
            Result = result;
        }

        /// <summary>IANA time-zone id, e.g. "Europe/Prague" or "Etc/GMT+3" over the open sea.</summary>
        public string Result { get; }
    }
}
