/*
 * Holds one cached value with its metadata, copied either from a settings object or from another
 * item. The resolver uses the copy constructor to make changed copies: it passes an existing item
 * and its value, then sets LastUsed or clears LastUpdated in an initializer, so the source item is
 * left as it was. The value is set once at construction and Get returns it. Key reads through Id
 * and is null when Id is null.
 */
using System;

namespace Sydenor.Backend.Cache.Model
{
    public class BasicCacheItem<K, T> : ISydenorCacheItem<K, T> where K : ISydenorCacheKey
    {
        private readonly T value;

        public BasicCacheItem(SydenorCacheItemSettings<K> settings, T value)
        {
            Id = settings.Id;
            LocalStoreId = settings.LocalStoreId;
            ETag = settings.ETag;
            CreatedAt = settings.CreatedAt;
            LastUpdated = settings.LastUpdated;
            LastUsed = settings.LastUsed;
            Size = settings.Size;
            LifeTime = settings.LifeTime;
            ValidityTime = settings.ValidityTime;
            this.value = value;
        }

        public BasicCacheItem(ISydenorCacheItem<K> def, T value)
        {
            Id = def.Id;
            LocalStoreId = def.LocalStoreId;
            ETag = def.ETag;
            CreatedAt = def.CreatedAt;
            LastUpdated = def.LastUpdated;
            LastUsed = def.LastUsed;
            Size = def.Size;
            LifeTime = def.LifeTime;
            ValidityTime = def.ValidityTime;
            this.value = value;
        }

        public K Id { get; }
        public string Key => Id?.Key;
        public string LocalStoreId { get; }
        public string ETag { get; set; }
        public DateTimeOffset CreatedAt { get; }
        public DateTimeOffset? LastUpdated { get; set; }
        public DateTimeOffset LastUsed { get; set; }
        public long Size { get; set; }
        public TimeSpan LifeTime { get; }
        public TimeSpan ValidityTime { get; }

        public T Get()
        {
            return value;
        }
    }
}
