/*
 * Holds the registered refreshables and refreshes them one at a time in registration order,
 * awaiting each one before the next. An item that throws ObjectDisposedException, or any exception
 * not judged transient, is removed from the list, while a transient failure keeps the item for the
 * next run. When no network checking manager is passed, the one from IoC is used.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SydenorLib.Logging;
using NLog;
using System.Net.Http;
using Sydenor.Backend.NetworkChecking;
using Caliburn.Micro;

namespace Sydenor.Backend.Refreshing
{
    public class Refreshables
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private readonly List<IRefreshable> refreshables = new List<IRefreshable>();
        readonly INetworkCheckingManager networkCheckingManager;

        public Refreshables(INetworkCheckingManager networkCheckingManager = null)
        {
            this.networkCheckingManager = networkCheckingManager ?? IoC.Get<INetworkCheckingManager>();
        }

        public void Register(IRefreshable obj)
        {
            // Registration does not check for duplicates, so an object added twice is refreshed
            // twice per run.
            refreshables.Add(obj);
        }
        public async Task Run()
        {
            for (var i = 0; i < refreshables.Count; i++)
            {
                try
                {
                    await refreshables[i].RefreshAsync();
                }
                catch (ObjectDisposedException ex)
                {
                    Log.Info(ex, "Refreshable disposed, disabling {Item}", refreshables[i]);
                    // The index steps back after removal so that the loop's increment lands on the
                    // item that moved into this slot; for [A, B, C] with B removed at i = 1, C is
                    // refreshed next.
                    refreshables.RemoveAt(i--);
                }
                catch (System.Exception ex)
                {
                    if (IsTransient(ex))
                    {
                        Log.Debug(ex, "Items: {Item} throw exception, but it can be still refreshed", refreshables[i]);
                        continue;
                    }

                    Log.Error(ex, "Refresh error, disabling {Item}", refreshables[i]);
                    refreshables.RemoveAt(i--);
                }
            }
        }

        bool IsTransient(Exception ex)
        {
            if (ex is TimeoutException)
                return true;

            // An HTTP failure counts as transient only while the network is reported as
            // disconnected; while it is connected, the failure disables the item.
            if (ex is HttpRequestException)
                return !networkCheckingManager.CurrentStatus.IsNetworkConnected;

            return false;
        }

        public int ItemsCount => refreshables.Count;
    }
}
