/*
 * Settable holder of one cache item's fields, the same fields as SydenorCacheMetaDataItem except
 * that a typed Id takes the place of its string Key.
 */
using System;

namespace Sydenor.Backend.Cache.Model
{
    public class SydenorCacheItemSettings<K>
    {
        public K Id { get; set; }
        public string LocalStoreId { get; set; }
        public string ETag { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset? LastUpdated { get; set; }
        public DateTimeOffset LastUsed { get; set; }
        public long Size { get; set; }
        public TimeSpan LifeTime { get; set; }
        public TimeSpan ValidityTime { get; set; }
    }
}
