/*
 * Abstract base for typed cache item providers. It holds the required cache setup and declares the
 * resolve, refresh, load, delete, update and add operations that subclasses implement. It also
 * offers IsNewer, a shared check for whether server response metadata supersedes a cached item.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Sydenor.Backend.Cache.Model;
using Sydenor.Backend.Http.RequestManager;

namespace Sydenor.Backend.Cache.Provider
{
    public abstract class BaseCacheItemProvider<K, T> : ISydenorCacheItemProvider<K, T> where K : ISydenorCacheKey
    {
        protected SydenorCacheSetup CacheSetup { get; }

        protected BaseCacheItemProvider(SydenorCacheSetup setup)
        {
            // A null setup fails here at construction, so subclasses can use CacheSetup without
            // their own null checks.
            CacheSetup = setup ?? throw new ArgumentNullException(nameof(setup));
        }

        public abstract Task<ISydenorCacheItem<K, T>> ResolveAsync(K id, CancellationToken ct);
        public abstract Task<ISydenorCacheItem<K, T>> Refresh(ISydenorCacheItem<K, T> item, CancellationToken ct);
        public abstract ISydenorCacheItem<K, T> Load(ISydenorCacheItem<K> itemDef);
        public abstract void Delete(ISydenorCacheItem<K> item);
        public abstract ISydenorCacheItem<K, T> Update(T newValue, ISydenorCacheItem<K> oldCacheItem);
        public abstract ISydenorCacheItem<K, T> Add(K id, T newValue, ApiOperationResponseMetadata apiMetadata = null);

        /// <summary>
        /// Returns true unless both ETags are present and equal and LastModified is not later than
        /// item.LastUpdated. For example, null metadata or a missing ETag on either side counts as
        /// newer, while equal ETags with an earlier LastModified give false.
        /// </summary>
        protected static bool IsNewer(ApiOperationResponseMetadata responseMetadata, ISydenorCacheItem<K> item)
        {
            return responseMetadata == null ||
                   string.IsNullOrEmpty(responseMetadata.ETag) ||
                   string.IsNullOrEmpty(item.ETag) ||
                   responseMetadata.ETag != item.ETag || responseMetadata.LastModified > item.LastUpdated;
        }
    }
}
