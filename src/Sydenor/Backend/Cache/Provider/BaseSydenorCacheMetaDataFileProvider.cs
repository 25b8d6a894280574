/*
 * Keeps cache item metadata in the in-memory base provider and mirrors it to a JSON file. Init
 * loads the list from the file; if reading or parsing fails, it starts empty and tries to rewrite
 * the file. Each add, delete and invalidate override calls the base first and calls the abstract
 * SaveOrUpdateFile only when the base reports a change. Subclasses therefore decide how and when
 * the file is written, using SaveOrUpdateFileInternal for the actual write. WaitingForDone
 * completes at once here; subclasses that save in the background can override it so callers can
 * wait.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sydenor.Backend.Cache.Model;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.Logging;
using SydenorLib.Utils;

namespace Sydenor.Backend.Cache.Provider
{
    public abstract class BaseSydenorCacheMetaDataFileProvider : SydenorCacheMetaDataMemoryProvider
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger ();
        /// <summary>
        /// Target file path. The constructor sets it and each Init call replaces it, so later saves
        /// go to the most recent source.
        /// </summary>
        private string filePath;

        protected BaseSydenorCacheMetaDataFileProvider(string source, List<ISydenorCacheItem> initItems)
		    : base (initItems)
	    {
		    filePath = source;
        }

        public override List<ISydenorCacheItem> Init (string source)
        {
            if (Debug) {
                Log.Debug ("Try to init from source {Source}", source);
            }

            filePath = source;

            try {
                // Any exception from reading or parsing the file lands in the catch below.
                Items = GetCachedItems ();
            } catch (Exception e) {
                // in a case of provided invalid json file try fix it
                Log.Warn (e, "Cannot load metadata cache file");

                // Items is cleared before saving, so a save built from Items writes an empty list
                // in place of the unreadable content. A failed save is only logged, and Init still
                // returns the empty list.
                Items = new List<ISydenorCacheItem> ();

                try {
                    SaveOrUpdateFile ();
                } catch (Exception e2) {
                    Log.Warn (e2, "Cannot saved fixed metadata cache file");
                }
            }

            // A new list is returned, so callers adding or removing entries do not change Items.
            return Items.ToList ();
        }


        public virtual Task WaitingForDone()
        {
            return Task.CompletedTask;
        }


        protected override bool AddOrUpdateInternal(IEnumerable<ISydenorCacheItem> itemsToAdd)
		{
			if (base.AddOrUpdateInternal (itemsToAdd)) {
				SaveOrUpdateFile ();
				return true;
			}

			return false;
        }

        protected override int DeleteInternal(IEnumerable<ISydenorCacheItem> itemsToDelete)
        {
            var deleted = base.DeleteInternal(itemsToDelete);

            // A delete that matched nothing (a count of 0) leaves the file untouched.
            if (deleted > 0)
            {
                SaveOrUpdateFile();
            }

            return deleted;
        }

        protected override bool DeleteItemsInvalidateOthersInternal(IEnumerable<ISydenorCacheItem> itemsToDelete)
        {
            if (base.DeleteItemsInvalidateOthersInternal(itemsToDelete))
            {
                SaveOrUpdateFile();
                return true;
            }

            return false;
        }

        protected override bool InvalidateItemsInternal(IEnumerable<ISydenorCacheItem> items)
        {
            if (base.InvalidateItemsInternal(items))
            {
                SaveOrUpdateFile();
                return true;
            }

            return false;
        }

        protected void SaveOrUpdateFileInternal(List<ISydenorCacheItem> data)
        {
            Log.Debug("Try to save items {ItemsCount} into the file: {FilePath}", Items?.Count ?? 0, filePath);

            // Serializes the snapshot that was passed in rather than Items, while both log lines
            // report the Items count.
            var json = JsonSerializer.Serialize(data);
            FileUtils.WriteAllText(filePath, json);

            Log.Debug("Items {ItemsCount} saved into the file: {FilePath}", Items?.Count ?? 0, filePath);
        }

        protected abstract void SaveOrUpdateFile();

        private List<ISydenorCacheItem> GetCachedItems()
        {
            if (Debug) {
                Log.Debug ("Try to load items from file: {FilePath}", filePath);
            }

            var metaDataJson = FileUtils.ReadAllText (filePath);

            // An empty read yields an empty list instead of a parse error.
            if (string.IsNullOrEmpty (metaDataJson)) {
                return new List<ISydenorCacheItem> ();
            }

            // Entries are deserialized as the concrete SydenorCacheMetaDataItem type, because an
            // interface cannot be instantiated, and are then cast back to the interface.
            var result = JsonUtils.ToObject<List<SydenorCacheMetaDataItem>> (metaDataJson);

            if (Debug) {
                Log.Debug ("Items {ResultCount} loaded from file: {FilePath}", result.Count, filePath);
            }

            return result.Select (i => (ISydenorCacheItem)i).ToList ();
        }
    }
}
