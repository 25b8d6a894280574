/*
 * Plain settable copy of a cache item's metadata fields, so that the data of any ISydenorCacheItem
 * can be kept as a record of its own, apart from the item it came from.
 */
using System;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>Metadata record as read from and written to the metadata file.</summary>
    public class SydenorCacheMetaDataItem : ISydenorCacheItem
    {
        /// <summary>
        /// A parameterless constructor lets a serializer create a record before it sets the
        /// properties.
        /// </summary>
        public SydenorCacheMetaDataItem()
        {
        }

        /// <summary>
        /// Copies every field of item as it is at this moment, so later changes to item do not
        /// reach this record; a null item throws when its Key is read.
        /// </summary>
        public SydenorCacheMetaDataItem(ISydenorCacheItem item)
        {
            Key = item.Key;
            LocalStoreId = item.LocalStoreId;
            ETag = item.ETag;
            CreatedAt = item.CreatedAt;
            LastUpdated = item.LastUpdated;
            LastUsed = item.LastUsed;
            Size = item.Size;
            LifeTime = item.LifeTime;
            ValidityTime = item.ValidityTime;
        }

        public string Key { get; set; }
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
