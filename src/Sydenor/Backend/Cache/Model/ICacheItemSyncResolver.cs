using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>The state of one cache: answers queries and applies manipulations one consistent step at a time.</summary>
    public interface ICacheItemSyncResolver<K, T> where K : ISydenorCacheKey
    {
        Task<ISydenorCacheItem<K, T>> QueryAsync(CacheItemQuery<K> query, CancellationToken ct);

        Task ManipulateCacheAsync(CacheManipulation<K> manipulation, CancellationToken ct);

        /// <summary>The cached item without resolving or refreshing it; null if it is not in the cache.</summary>
        ISydenorCacheItem<K, T> GetInstantly(K id);

        bool Contains(K id);

        int Count { get; }
    }
}
