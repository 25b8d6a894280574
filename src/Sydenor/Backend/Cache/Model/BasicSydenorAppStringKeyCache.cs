using System;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Cache.Common;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>String-id front of a <see cref="SydenorCacheStringKey"/> cache.</summary>
    public class BasicSydenorAppStringKeyCache<T> : ISydenorCache<T>
    {
        private readonly ISydenorCache<SydenorCacheStringKey, T> inner;

        public BasicSydenorAppStringKeyCache(ISydenorCache<SydenorCacheStringKey, T> inner)
        {
            this.inner = inner;
        }

        public Task<T> GetAsync(string id, CancellationToken ct = default) => inner.GetAsync(new SydenorCacheStringKey(id), ct);

        public T Get(string id) => inner.Get(new SydenorCacheStringKey(id));

        public Task<T> GetForceRefreshAsync(string id, CancellationToken ct = default) => inner.GetForceRefreshAsync(new SydenorCacheStringKey(id), ct);

        public Task DeleteItemAsync(string id, CancellationToken ct = default) => inner.DeleteItemAsync(new SydenorCacheStringKey(id), ct);

        public Task DeleteAllAsync(CancellationToken ct = default) => inner.DeleteAllAsync(ct);

        public Task InvalidateAllAsync(CancellationToken ct = default) => inner.InvalidateAllAsync(ct);

        public Task InvalidateAsync(string id, CancellationToken ct = default) => inner.InvalidateAsync(new SydenorCacheStringKey(id), ct);

        public Task<T> AddOrUpdateAsync(string id, T data, CancellationToken ct = default) => inner.AddOrUpdateAsync(new SydenorCacheStringKey(id), data, ct);

        public Task<T> AddOrUpdateAsync(string id, Func<T, Task<T>> updateFnc, CancellationToken ct = default) => inner.AddOrUpdateAsync(new SydenorCacheStringKey(id), updateFnc, ct);

        public bool Exist(string id) => inner.Exist(new SydenorCacheStringKey(id));

        public Task CleanUpAsync(CancellationToken ct = default) => inner.CleanUpAsync(ct);

        public int Count => inner.Count;
    }
}
