/*
 * Immutable snapshot of a network status and the time it changed.
 */
using System;

namespace Sydenor.Backend.NetworkChecking.Model
{
    public readonly struct NetworkCheckingStatus
    {
        public NetworkCheckingStatus(DateTime changedAt, NetworkCheckingStatusType status)
        {
            ChangedAt = changedAt;
            Status = status;
        }

        public NetworkCheckingStatus(NetworkCheckingStatusType status)
        {
            // Stamps local time, not UTC.
            ChangedAt = DateTime.Now;
            Status = status;
        }

        public DateTime ChangedAt { get; }
        public NetworkCheckingStatusType Status { get; }
        /// <summary>
        /// Depends on enum order: Reachable and every later value count as reachable, while only
        /// Connected counts as connected.
        /// </summary>
        public bool IsNetworkReachable => Status >= NetworkCheckingStatusType.Reachable;
        public bool IsNetworkConnected => Status == NetworkCheckingStatusType.Connected;
    }
}
