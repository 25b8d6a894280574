/*
 * Exposes CacheSync for a single cached value by routing every call through one constant key, so
 * one timestamp and one in-flight fetch cover the whole value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Utils
{
    public class CacheSyncOne<TResult>
    {
        private const bool Key = true;
        
        private readonly CacheSync<bool, TResult> cacheSync;

        public CacheSyncOne(Func<TResult> fromCache, Func<Task<TResult>> fromApiAsync, TimeSpan interval)
        {
            // The adapters drop both the key and the cancellation token, so a refresh started from
            // here cannot be cancelled.
            cacheSync = new CacheSync<bool, TResult>(
                k => fromCache(),
                (k, token) => fromApiAsync(),
                interval);
        }

        public DateTime InvalidTimestamp => cacheSync.InvalidTimestamp;

        public TResult Get()
        {
            return cacheSync.Get(Key);
        }

        public Task<TResult> GetFreshAsync()
        {
            // Passes no token; the wrapped fetch ignores it in any case.
            return cacheSync.GetFreshAsync(Key, CancellationToken.None);
        }

        public void SetFresh()
        {
            cacheSync.SetFresh(Key);
        }

        public void SetExpired()
        {
            cacheSync.SetExpired(Key);
        }

        public DateTime GetExpiration()
        {
            return cacheSync.GetExpiration(Key);
        }

        public void SetExpiration(DateTime time)
        {
            cacheSync.SetExpiration(Key, time);
        }

        public bool IsExpired()
        {
            return cacheSync.IsExpired(Key);
        }
    }
}
