/*
 * Provider base for items that exist only in memory: Load always returns null, so nothing is
 * restored from storage, and Delete does nothing because nothing was stored.
 */
using Sydenor.Backend.Cache.Model;

namespace Sydenor.Backend.Cache.Provider
{
    public abstract class BaseCacheItemNotPersistedItemProvider<K, T> : BaseCacheItemProvider<K, T> where K : ISydenorCacheKey
    {
        protected BaseCacheItemNotPersistedItemProvider(SydenorCacheSetup setup) : base(setup)
        {
        }


        public override ISydenorCacheItem<K, T> Load(ISydenorCacheItem<K> itemDef)
        {
            return null;
        }

        public override void Delete(ISydenorCacheItem<K> item)
        {
        }
    }
}
