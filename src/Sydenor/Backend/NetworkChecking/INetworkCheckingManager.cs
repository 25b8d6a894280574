/*
 * Refreshable source of the current network checking status; RefreshAsync comes from IRefreshable.
 */
using Sydenor.Backend.NetworkChecking.Model;
using Sydenor.Backend.Refreshing;

namespace Sydenor.Backend.NetworkChecking
{
    public interface INetworkCheckingManager : IRefreshable
    {
        NetworkCheckingStatus CurrentStatus { get; }
    }
}
