/*
 * Provider base that stores item values through a CachedItemDao rooted at the setup's relative
 * cache path; Delete removes the stored value by the item's Id.
 */
using Sydenor.Backend.Cache.Model;

namespace Sydenor.Backend.Cache.Provider
{
    public abstract class BaseFileStorageCacheItemProvider<K, T> : BaseCacheItemProvider<K, T> where K : ISydenorCacheKey
    {
        protected ICachedItemDao<T> ItemDao { get; }

        protected BaseFileStorageCacheItemProvider(SydenorCacheSetup setup) : base(setup)
        {
            ItemDao = new CachedItemDao<T>(setup.GetCachePathRelative(), null);
        }

        public override void Delete(ISydenorCacheItem<K> item)
        {
            ItemDao.Delete(item.Id);
        }
    }
}
