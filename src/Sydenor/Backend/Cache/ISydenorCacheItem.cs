using System;

namespace Sydenor.Backend.Cache
{
    /// <summary>
    /// Metadata record of a cached item, the part that is kept between sessions.
    /// A <see cref="LastUpdated"/> of null marks an invalidated item: its value is refreshed on the next get.
    /// </summary>
    public interface ISydenorCacheItem
    {
        string Key { get; }
        string LocalStoreId { get; }
        /// <summary>
        /// Sent back with LastUpdated when a downloaded item is refreshed. A NotModified result
        /// keeps this value.
        /// </summary>
        string ETag { get; }
        DateTimeOffset CreatedAt { get; }
        DateTimeOffset? LastUpdated { get; }
        DateTimeOffset LastUsed { get; }
        long Size { get; }
        TimeSpan LifeTime { get; }
        TimeSpan ValidityTime { get; }
    }
}
