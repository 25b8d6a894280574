/*
 * Saves, reads, checks and deletes typed cache values by their cache key.
 */
namespace Sydenor.Backend.Cache
{
    public interface ICachedItemDao<T>
    {
        void SaveOrUpdate(ISydenorCacheKey id, T value);

        T Get(ISydenorCacheKey id);

        bool Exists(ISydenorCacheKey id);

        void Delete(ISydenorCacheKey id);
    }
}
