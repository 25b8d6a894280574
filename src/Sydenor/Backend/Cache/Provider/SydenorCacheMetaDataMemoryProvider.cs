/*
 * Keeps cache metadata records in an in-memory list, matched by their string Key. Each public
 * interface method forwards to a protected virtual Internal method, so a subclass can extend one
 * operation; the list work itself happens in the private Remove and Invalidate helpers. Stored
 * records are new SydenorCacheMetaDataItem objects built from the given items. Init hands out a
 * new list, so adding to or removing from the returned list does not change Items.
 */
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sydenor.Backend.Cache.Model;
using Sydenor.Backend.Settings;
using SydenorLib.Logging;

namespace Sydenor.Backend.Cache.Provider
{
    /// <summary>
    /// Keeps the metadata records in memory only. The records are matched by key; the caller serializes the calls.
    /// </summary>
    public class SydenorCacheMetaDataMemoryProvider : ISydenorCacheMetaDataProvider
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Debug logging is on only when NLog's debug level and the app's caching debug setting are
        /// both on.
        /// </summary>
        protected static bool Debug => Log.IsDebugEnabled && AppConfig.DebugCaching;

        protected List<ISydenorCacheItem> Items { get; set; }

        public SydenorCacheMetaDataMemoryProvider() : this(new List<ISydenorCacheItem>())
        {
        }

        public SydenorCacheMetaDataMemoryProvider(List<ISydenorCacheItem> initItems)
        {
            // A null initial list becomes an empty one, so Items is not null after either
            // constructor.
            Items = initItems ?? new List<ISydenorCacheItem>();
        }

        public virtual List<ISydenorCacheItem> Init(string source)
        {
            // ToList gives the caller a separate list, while the record objects in it are the same
            // ones Items holds.
            return Items.ToList();
        }

        public bool AddOrUpdate(IEnumerable<ISydenorCacheItem> items) => AddOrUpdateInternal(items);

        public int Delete(IEnumerable<ISydenorCacheItem> items) => DeleteInternal(items);

        public bool DeleteItemsInvalidateOthers(IEnumerable<ISydenorCacheItem> items) => DeleteItemsInvalidateOthersInternal(items);

        public bool InvalidateItems(IEnumerable<ISydenorCacheItem> items) => InvalidateItemsInternal(items);

        protected virtual bool AddOrUpdateInternal(IEnumerable<ISydenorCacheItem> itemsToAdd)
        {
            bool changed = false;
            foreach (ISydenorCacheItem item in itemsToAdd)
            {
                // Each input item is looked up in the list as it stands after the previous inputs,
                // so with two inputs sharing key "a", the second replaces the record the first one
                // added.
                int index = Items.FindIndex(i => i.Key == item.Key);
                if (index < 0)
                {
                    Items.Add(new SydenorCacheMetaDataItem(item));
                }
                else
                {
                    Items[index] = new SydenorCacheMetaDataItem(item);
                }
                // The result is true whenever the input has at least one item, even if the new
                // record equals the old one; only an empty input gives false.
                changed = true;
            }

            if (Debug)
            {
                Log.Debug("Metadata added or updated, count: {Count}", Items.Count);
            }

            return changed;
        }

        protected virtual int DeleteInternal(IEnumerable<ISydenorCacheItem> itemsToDelete)
        {
            return Remove(itemsToDelete);
        }

        protected virtual bool DeleteItemsInvalidateOthersInternal(IEnumerable<ISydenorCacheItem> itemsToDelete)
        {
            int deleted = Remove(itemsToDelete);
            // Removing first keeps the deleted records out of the invalidation. The ToList
            // snapshot is needed because Invalidate replaces elements of Items by index, and
            // enumerating Items itself while doing that would throw. Example: deleting one of
            // three records, where the other two already have a null LastUpdated, still returns
            // true because one record was deleted.
            return Invalidate(Items.ToList()) || deleted > 0;
        }

        protected virtual bool InvalidateItemsInternal(IEnumerable<ISydenorCacheItem> items)
        {
            return Invalidate(items);
        }

        // helpers, not the virtual methods, so that an override saving the records saves them once per call
        private int Remove(IEnumerable<ISydenorCacheItem> itemsToDelete)
        {
            HashSet<string> keys = new HashSet<string>(itemsToDelete.Select(i => i.Key));
            // The keys go into a set, so duplicate inputs count once; keys not in the list are
            // ignored, and the result is the number of records actually removed.
            return Items.RemoveAll(i => keys.Contains(i.Key));
        }

        private bool Invalidate(IEnumerable<ISydenorCacheItem> items)
        {
            bool changed = false;
            foreach (ISydenorCacheItem item in items)
            {
                int index = Items.FindIndex(i => i.Key == item.Key);
                // Unknown keys are skipped. Records whose LastUpdated is already null are left
                // alone and do not count as a change, so invalidating the same items twice returns
                // false the second time.
                if (index >= 0 && Items[index].LastUpdated != null)
                {
                    // The record is replaced by a copy with a null LastUpdated rather than changed
                    // in place.
                    Items[index] = new SydenorCacheMetaDataItem(Items[index]) { LastUpdated = null };
                    changed = true;
                }
            }

            return changed;
        }
    }
}
