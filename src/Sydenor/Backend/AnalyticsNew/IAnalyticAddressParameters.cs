namespace Sydenor.Backend.AnalyticsNew
{
    /// <summary>
    /// Supplies the current analytics path, which must be absolute.
    /// </summary>
    public interface IAnalyticAddressParameters
    {
        /// <summary>
        /// Current path to the analytics. It has to be absolute.
        /// </summary>
        string AnalyticPath { get; }
    }
}
