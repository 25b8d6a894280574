using System.Threading.Tasks;

namespace Sydenor.Backend.AnalyticsNew
{
    /// <summary>
    /// Collects data for analytic data of low memory event (excluding free memory size) and send them.
    /// </summary>
    public interface ILowMemoryEventDataCollector
    {
        /// <summary>
        /// Collects <b>asynchronously</b> data for analytic data of low memory event (excluding free memory size).
        /// </summary>
        ILowMemoryEventDataCollector WithCollectedData();
        /// <summary>
        /// Sends <b>asynchronously</b> analytic data of low memory event
        /// with already collected device size data.
        /// <para>Please call <see cref="WithCollectedData"/> before.</para>
        /// </summary>
        Task SendAsync();
    }
}
