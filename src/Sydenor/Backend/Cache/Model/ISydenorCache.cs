/*
 * Declares the operations a typed cache offers its callers, keyed by an ISydenorCacheKey type:
 * reading a value or its item, forcing a refresh, adding or updating, deleting, invalidating,
 * testing presence, counting and running cleanups. Reads and most changes have async forms that
 * take a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Cache.Model
{
    public interface ISydenorCache<K, T> where K : ISydenorCacheKey
    {
        Task<T> GetAsync(K id, CancellationToken ct = default);

        T Get(K id);

        /// <summary>
        /// Returns the item, whose Get() yields the value, rather than the value itself.
        /// </summary>
        ISydenorCacheItem<K, T> GetCacheItem(K id);

        Task<T> GetForceRefreshAsync(K id, CancellationToken ct = default);

        Task DeleteItemAsync(K id, CancellationToken ct = default);

        Task DeleteAllAsync(CancellationToken ct = default);

        Task InvalidateAllAsync(CancellationToken ct = default);

        Task InvalidateAsync(K id, CancellationToken ct = default);

        Task<T> AddOrUpdateAsync(K id, T data, CancellationToken ct = default);

        /// <summary>
        /// Takes an update function of the same Func&lt;T, Task&lt;T&gt;&gt; shape as
        /// AddOrUpdateCacheManipulation.UpdateFnc.
        /// </summary>
        Task<T> AddOrUpdateAsync(K id, Func<T, Task<T>> updateFnc, CancellationToken ct = default);

        bool Exist(K id);

        Task CleanUnusedItemsAsync(CancellationToken ct = default);

        Task CleanOversizeItemsAsync(CancellationToken ct = default);

        Task CleanUpAsync(CancellationToken ct = default);

        int Count { get; }
    }

    /// <summary>A cache whose items are named by plain strings (nothing in the program uses one yet).</summary>
    public interface ISydenorCache<T>
    {
    }
}
