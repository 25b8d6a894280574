/*
 * Layers a typed key, and then a typed value getter, over the base cache item.
 */
namespace Sydenor.Backend.Cache.Model
{
    public interface ISydenorCacheItem<K> : ISydenorCacheItem
    {
        K Id { get; }
    }

    public interface ISydenorCacheItem<K, T> : ISydenorCacheItem<K>
    {
        T Get();
    }
}
