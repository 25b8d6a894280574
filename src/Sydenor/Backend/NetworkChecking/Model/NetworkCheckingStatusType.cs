/*
 * Reachable is an alias of ReachableNotConnected, so both equal 2 and Connected equals 3.
 */
namespace Sydenor.Backend.NetworkChecking.Model
{
    public enum NetworkCheckingStatusType
    {
        NotInitialized,
        NotReachable,
        ReachableNotConnected,
        Reachable = ReachableNotConnected,
        Connected
    }
}
