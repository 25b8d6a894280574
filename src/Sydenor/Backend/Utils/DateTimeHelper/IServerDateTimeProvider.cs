/*
 * Server-synchronised clock that exposes the server UTC time, the sync state, and when a sync ran
 * or expires. It raises an event carrying a bool when a sync finishes, and can start, stop or run
 * synchronisation, or sync only when needed.
 */
using System;
using System.Threading.Tasks;

namespace Sydenor.Backend.Utils.DateTimeHelper
{
    public interface IServerDateTimeProvider
    {
        DateTime ServerTimeUtc { get; }

        bool ServerTimeSynchronized { get; }

        DateTime SynchronizationDateTimeUtc { get; }

        bool ServerTimeSynchronizing { get; }

        TimeSpan ServerTimeSynchronizationExpiresIn { get; }

        event EventHandler<bool> ServerTimeSynchronizationFinished;

        void StartServerTimeSynchronization();

        void StopServerTimeSynchronization();

        Task SynchronizeServerTimeAsync();

        double GetServerTimeSince(DateTime time);

        Task SyncTimeIfNeeded(System.Threading.CancellationToken cancellationToken);
    }
}
