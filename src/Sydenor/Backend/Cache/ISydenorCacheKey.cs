namespace Sydenor.Backend.Cache
{
    /// <summary>Id of a cached item; <see cref="Key"/> names it in the metadata and in the storage.</summary>
    public interface ISydenorCacheKey
    {
        /// <summary>
        /// Must not be null or empty, since CachedItemDao throws on both.
        /// </summary>
        string Key { get; }
    }
}
