using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Http.RequestManager;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>Where a cache gets, refreshes, keeps and deletes the values of its items.</summary>
    public interface ISydenorCacheItemProvider<K, T> where K : ISydenorCacheKey
    {
        /// <summary>Gets the value of an item that is not in the cache yet.</summary>
        Task<ISydenorCacheItem<K, T>> ResolveAsync(K id, CancellationToken ct);

        /// <summary>Gets a newer value of an item that is in the cache.</summary>
        Task<ISydenorCacheItem<K, T>> Refresh(ISydenorCacheItem<K, T> item, CancellationToken ct);

        /// <summary>Loads the kept value of an item known from the metadata; null if it is not kept.</summary>
        ISydenorCacheItem<K, T> Load(ISydenorCacheItem<K> itemDef);

        void Delete(ISydenorCacheItem<K> item);

        ISydenorCacheItem<K, T> Update(T newValue, ISydenorCacheItem<K> oldCacheItem);

        ISydenorCacheItem<K, T> Add(K id, T newValue, ApiOperationResponseMetadata apiMetadata = null);
    }
}
