/*
 * Carries the new network status to subscribers each time the manager's status actually changes.
 */
using Sydenor.Backend.NetworkChecking.Model;

namespace Sydenor.Backend.NetworkChecking
{
    public class NetworkStatusChangedMessage
    {
        public NetworkCheckingStatus Status { get; }

        public NetworkStatusChangedMessage(NetworkCheckingStatus status)
        {
            Status = status;
        }
    }
}
