/*
 * Duration scope that can also mark named intervals within it.
 */
namespace Sydenor.Backend.Logging.Metrics
{
    public interface IIntervalDurationLogScope : IDurationLogScope
    {
        void AddInterval(string name);
    }
}
