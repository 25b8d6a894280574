namespace Sydenor.Utils.GpsData
{
    /// <summary>One GPMF key-length-value entry: its FourCC, the decoded value and the raw payload.</summary>
    public class KlvData
    {
        public KlvData(string fourCCString, object data, byte[] rawData)
        {
            FourCCString = fourCCString;
            Data = data;
            RawData = rawData;
        }

        public string FourCCString { get; }
        /// <summary>
        /// Decoded value whose type depends on the FourCC, so callers cast it.
        /// </summary>
        public object Data { get; }
        /// <summary>
        /// Undecoded payload bytes, kept for entries read as text.
        /// </summary>
        public byte[] RawData { get; }
    }
}
