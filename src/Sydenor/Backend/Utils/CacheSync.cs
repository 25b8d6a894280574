/*
 * Tracks, per key, when cached data was last refreshed and coordinates refreshes from an
 * asynchronous source. Callers read through Get or GetFreshAsync. When a key's timestamp is older
 * than the interval, RunTask starts one fetch per key and keeps it in runningTasks so concurrent
 * callers share it. A continuation then removes the fetch and stamps the key fresh on success.
 * Both dictionaries are guarded by the single sync lock. Fetched results are not stored here;
 * outside a fresh fetch the returned value comes from the fromCache delegate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SydenorLib.Utils.Threading;

namespace Sydenor.Backend.Utils
{
    public class CacheSync<TKey, TResult>
    {
        private readonly object sync = new object();
        private readonly Dictionary<TKey, DateTime> timeStamps = new Dictionary<TKey, DateTime>();
        private readonly Dictionary<TKey, Task<TResult>> runningTasks = new Dictionary<TKey, Task<TResult>>();
        private readonly Func<TKey, TResult> fromCache;
        private readonly Func<TKey, CancellationToken, Task<TResult>> fromApiAsync;
        private readonly TimeSpan interval;

        /// <summary>
        /// Missing keys read as this value, so Now minus it far exceeds any interval and they count
        /// as expired.
        /// </summary>
        private static readonly DateTime Invalid = DateTime.MinValue;
        private static DateTime Now => DateTime.UtcNow;

        public CacheSync(Func<TKey, TResult> fromCache, Func<TKey, CancellationToken, Task<TResult>> fromApiAsync, TimeSpan interval)
        {
            this.fromCache = fromCache;
            this.fromApiAsync = fromApiAsync;
            this.interval = interval;
        }

        public DateTime InvalidTimestamp => Invalid;

        public TResult Get(TKey key)
        {
            if (IsExpired(key))
            {
                // The refresh is handed to AsyncCall instead of awaited, so Get returns the
                // possibly stale cached value at once.
                RunTask(key, CancellationToken.None).AsyncCall();
            }

            return fromCache(key);
        }

        public async Task<TResult> GetFreshAsync(TKey key, CancellationToken token)
        {
            if (IsExpired(key))
            {
                return await RunTask(key, token);
            }

            return fromCache(key);
        }

        public void SetFresh(TKey key)
        {
            lock (sync)
            {
                timeStamps[key] = Now;
            }
        }

        public void SetExpired(TKey key)
        {
            lock (sync)
            {
                timeStamps.Remove(key);
            }
        }

        public void SetExpiration(TKey key, DateTime time)
        {
            lock (sync)
            {
                // Stores time minus interval so GetExpiration later returns exactly time and
                // IsExpired turns true just after it.
                timeStamps[key] = time - interval;
            }
        }

        public DateTime GetExpiration(TKey key)
        {
            lock (sync)
            {
                if (timeStamps.ContainsKey(key))
                {
                    return timeStamps[key] + interval;
                }

                return Invalid;
            }
        }

        public void SetExpiredAll()
        {
            lock (sync)
            {
                timeStamps.Clear();
            }
        }

        public bool IsExpired(TKey key)
        {
            lock (sync)
            {
                var last = timeStamps.GetValueOrDefault(key, Invalid);
                // Expired only once strictly more than interval has passed: with a 5 minute
                // interval and a stamp at 10:00, the key is still fresh at 10:05:00 and expired
                // just after.
                return Now - last > interval;
            }
        }

        private Task<TResult> RunTask(TKey key, CancellationToken token)
        {
            // Reuses a fetch already in flight for this key, so concurrent callers share one
            // request and one result.
            lock (sync)
            {
                var runningTask = runningTasks.GetValueOrDefault(key);
                if (runningTask != null)
                {
                    return runningTask;
                }
            }

            var newTask = fromApiAsync(key, token);

            lock (sync)
            {
                runningTasks[key] = newTask;
            }


            // The continuation runs whatever the outcome, clearing the in-flight entry so the next
            // expiry starts a new fetch.
            newTask.ContinueWith(t => TaskFinished(key, t));

            return newTask;
        }

        private void TaskFinished(TKey key, Task<TResult> task)
        {
            lock (sync)
            {
                runningTasks.Remove(key);
                // Only a successful, non-default result refreshes the timestamp; a failure leaves
                // the key expired, so the next read fetches again.
                if (!TaskHasError(task))
                {
                    SetFresh(key);
                }
            }
        }

        private static bool TaskHasError(Task<TResult> task)
        {
            // Short-circuiting means Result is read only after cancelled and faulted are ruled
            // out; a null or default value, such as 0 for int, also counts as an error.
            return task.IsCanceled || task.IsFaulted || EqualityComparer<TResult>.Default.Equals(task.Result, default(TResult));
        }
    }
}
