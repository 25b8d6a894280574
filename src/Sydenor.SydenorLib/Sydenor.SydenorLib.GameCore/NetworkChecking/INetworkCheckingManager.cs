/*
 * Gives callers read-only access to the latest network checking status.
 */
using Sydenor.Backend.NetworkChecking.Model;

namespace Sydenor.Backend.NetworkChecking
{
    public interface INetworkCheckingManager
    {
        NetworkCheckingStatus CurrentStatus { get; }
    }
}
