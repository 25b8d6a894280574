/*
 * Fluent event API: add parameters, then send asynchronously.
 */
using System.Threading.Tasks;

namespace SydenorLib.Analytics
{
    public interface IEventDataCollector
    {
        IEventDataCollector WithParameterValue(string name, object value);

        Task SendAsync();
    }
}
