/*
 * Caches downloaded files in one directory, keyed by name, and persists each key's URL, ETag,
 * Last-Modified and refresh time to _cache.json beside them. Callers get a file path through
 * GetOrCreate, which registers unknown keys. The Get methods use ShouldRefresh to decide whether
 * to download again, either awaited or in the background. The items dictionary is guarded by its
 * own lock and the JSON file by fileAccessLock. Every change calls TriggerSave, which snapshots
 * the data and writes it on a worker task. Cleanup deletes expired entries, trims by capacity and
 * removes any file in the directory that no entry owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Utils.IO;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;

namespace Sydenor.Backend.Http
{
    public class FileUrlCache
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private const string ItemsFileName = "_cache.json";

        /// <summary>
        /// Map from key to item; every access goes through lock(items), including Save running on a
        /// worker task.
        /// </summary>
        private readonly Dictionary<string, FileUrlCacheItem> items = new Dictionary<string, FileUrlCacheItem>();
        private readonly object fileAccessLock = new object();

        private readonly string dirPath;
        private readonly string itemsFilePath;
        private readonly TimeSpan validTimeSpan;
        private readonly TimeSpan cleanDelay;
        private readonly RefreshCallbackAsync saveCallback;
        private readonly DownloaderRetryPolicy retryPolicy;

        /// <summary>
        /// When false, a key whose last download returned 404 is not refreshed again by the Get
        /// methods.
        /// </summary>
        public bool RefreshNotFound { get; set; } = true;

        private static bool Debug => Log.IsDebugEnabled;

        public FileUrlCache(
            string dirPath,
            TimeSpan validTimeSpan,
            TimeSpan cleanDelay,
            DownloaderRetryPolicy retryPolicy = null)
        {
            if (string.IsNullOrEmpty(dirPath))
            {
                throw new ArgumentNullException(nameof(dirPath));
            }

            this.dirPath = dirPath;
            itemsFilePath = Path.Combine(dirPath, ItemsFileName);
            this.validTimeSpan = validTimeSpan;
            this.cleanDelay = cleanDelay;
            // Saving goes through RefreshCallbackAsync, which runs Save on the thread pool via
            // Task.Run.
            saveCallback = new RefreshCallbackAsync(() => Task.Run(Save));
            this.retryPolicy = retryPolicy;
        }

        public event EventHandler<FileUrlCacheEventArgs> ItemRefreshed;

        public async Task<string> GetRefreshedAsync(string key, string url, QueueId queueId, CancellationToken token)
        {
            var item = GetOrCreate(key, url);

            // With checkTimestamp false the item is refreshed on every call regardless of age,
            // unless the 404 rule applies.
            if (ShouldRefresh(item, false))
            {
                await RefreshAsync(item, queueId, token, true);
            }

            return item.FilePath;
        }

        public async Task<string> GetAsync(string key, string url, QueueId queueId, CancellationToken token)
        {
            var item = GetOrCreate(key, url);

            // Refreshes, and waits for the download, only when the data is older than
            // validTimeSpan; a new key always counts as stale because its LastRefreshed starts at
            // DateTime.MinValue.
            if (ShouldRefresh(item, true))
            {
                await RefreshAsync(item, queueId, token, true);
            }

            return item.FilePath;
        }

        public string GetAndRefresh(string key, string url, QueueId queueId = QueueId.Main)
        {
            var item = GetOrCreate(key, url);

            if (ShouldRefresh(item, true))
            {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                // The refresh runs without awaiting and without forceRefresh, so the returned path
                // may point to an old or not yet existing file, and the item re-checks staleness
                // after taking its refresh event.
                RefreshAsync(item, queueId, CancellationToken.None).AsyncCall();
#pragma warning restore CS4014
            }

            return item.FilePath;
        }

        public void Load()
        {
            FilesystemUtils.EnsureDirs(dirPath);

            List<FileUrlCacheItemData> itemsData;
            lock (fileAccessLock)
            {
                itemsData = FilesystemUtils.SimpleJsonLoad<List<FileUrlCacheItemData>>(itemsFilePath);
            }

            // A null result from the JSON loader leaves the cache empty and skips cleanup.
            if (itemsData == null)
            {
                return;
            }

            lock (items)
            {
                foreach (var itemData in itemsData)
                {
                    if (string.IsNullOrEmpty(itemData.Key) || string.IsNullOrEmpty(itemData.Url))
                    {
                        continue;
                    }

                    var item = new FileUrlCacheItem(dirPath, itemData, validTimeSpan, retryPolicy);
                    // Entries whose file is gone are not put into items, so the next save also
                    // drops them from the JSON; a repeated key keeps the later entry.
                    if (File.Exists(item.FilePath))
                    {
                        item.SaveAction = TriggerSave;
                        items[itemData.Key] = item;
                    }
                }
            }

            // Cleanup runs right after loading, so expired entries and orphaned files are removed
            // at startup.
            CleanUp();
        }

        public void CleanUp()
        {
            DeleteExpired();
            DeleteUnused();
        }

        /// <summary>
        /// Clean remained v0.12.x cached files
        /// </summary>
        public void TryUpdateTo_0_12_3()
        {
            ClearCacheFiles();
        }
        
        private void ClearCacheFiles()
        {
            var filesToDelete = new List<string>();
            // The map is emptied under the lock and the files are deleted outside it, so other
            // callers are not held up by disk I/O; keys requested meanwhile become new items.
            lock (items)
            {
                filesToDelete.AddRange(items.Values.Select(i => i.FilePath));
                items.Clear();
            }

            var deleteCount = 0;
            foreach (var path in filesToDelete)
            {
                try
                {
                    FileUtils.DeleteFile(path);
                    deleteCount++;
                }
                catch (Exception e)
                {
                    Log.Error(e, "{Name} error: {Message}", nameof(TryUpdateTo_0_12_3), e.StrictToString());
                }
            }

            if (Debug && deleteCount > 0)
            {
                Log.Debug("{CacheOperation} deleted {Count} files", nameof(ClearCacheFiles), deleteCount);
            }
        }
        
        /// <summary>
        /// After clearing, DeleteUnused removes anything else left in the directory except the JSON
        /// file, and the save writes an empty list.
        /// </summary>
        public void ClearAll()
        {
            ClearCacheFiles();
            DeleteUnused();
            TriggerSave();
        }

        private bool ShouldRefresh(FileUrlCacheItem item, bool checkTimestamp)
        {
            if (!RefreshNotFound && item.NotFound)
            {
                return false;
            }
            return !checkTimestamp || item.ShouldRefresh(DateTime.UtcNow);
        }

        public void DeleteByCapacity(int capacity)
        {
            List<FileUrlCacheItem> deleted = null;
            lock (items)
            {
               // Keeps the capacity entries refreshed most recently and deletes the rest; a
               // capacity of 0 or less removes every entry. Example: capacity 2 with entries
               // refreshed at 9:00, 10:00 and 11:00 deletes the 9:00 one.
               deleted = items.Values.OrderByDescending(x => x.Data.LastRefreshed).Skip(capacity).ToList();
            }
            if (deleted.Count > 0)
            {
                foreach (var cacheItem in deleted)
                {
                    try
                    {
                        FileUtils.DeleteFile(cacheItem.FilePath);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "{Name} error: Failed to delete file {FilePath}: {Message}", nameof(DeleteExpired), cacheItem.FilePath, e.StrictToString());
                    }
                }

                RemoveAll(deleted.Select(i => i.Data.Key));
            }
        }

        private void DeleteExpired()
        {
            // With a cleanDelay of 7 days, every entry last refreshed more than 7 days before now
            // is deleted.
            DateTime cleanTime = DateTime.UtcNow - cleanDelay;
            List<FileUrlCacheItem> toDelete = GetAll(i => i.LastRefreshedBefore(cleanTime));
            DeleteItemsInternal(toDelete);
        }

        public void Remove(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            List<FileUrlCacheItem> toDelete = GetAll(item => item.Data.Key == key);
            DeleteItemsInternal(toDelete);
        }

        private void DeleteItemsInternal(List<FileUrlCacheItem> toDelete)
        {
            if (toDelete == null || toDelete.Count == 0)
            {
                return;
            }

            foreach (var i in toDelete)
            {
                try
                {
                    FileUtils.DeleteFile(i.FilePath);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Failed to delete file {FilePath}: {Message}", i.FilePath, e.StrictToString());
                }
            }

            // Keys are removed even when their file could not be deleted; such a file is later
            // removed by DeleteUnused as an orphan.
            RemoveAll(toDelete.Select(i => i.Data.Key));
        }

        private void DeleteUnused()
        {
            HashSet<string> exist;
            lock (items)
            {
                exist = new HashSet<string>(items.Values.Select(i => i.FilePath));
            }

            // The JSON file is listed as owned so DeleteUnused never deletes the cache index
            // itself.
            exist.Add(itemsFilePath);

            var deleted = 0;
            // Only top-level files are checked, compared by the exact path string built with
            // Path.Combine, so any other file placed in this directory is deleted.
            if (TryEnumerateDirectory(dirPath, out var dirFiles))
            {
                foreach (var f in dirFiles)
                {
                    if (!exist.Contains(f))
                    {
                        try
                        {
                            FileUtils.DeleteFile(f);
                            deleted++;
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "{Name} error: failed to delete file {FileName}: {Message}", nameof(DeleteUnused), f, e.StrictToString());
                        }
                    }
                }
            }

            if (Debug && deleted > 0)
            {
                Log.Debug("{CacheOperation} deleted {Count} files", nameof(DeleteUnused), deleted);
            }
        }

        private FileUrlCacheItem GetOrCreate(string key, string url)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException(nameof(url));
            }

            FileUrlCacheItem item;
            lock (items)
            {
                item = items.GetValueOrDefault(key);
                if (item != null)
                {
                    // An existing key takes the latest URL, which the next refresh downloads from;
                    // its file path stays the same.
                    item.Data.Url = url;
                }
                else
                {
                    item = new FileUrlCacheItem(dirPath, key, url, validTimeSpan, retryPolicy)
                    {
                        SaveAction = TriggerSave
                    };
                    items[key] = item;
                }
            }

            // A save is triggered on every lookup, even when nothing changed.
            TriggerSave();

            return item;
        }

        private List<FileUrlCacheItem> GetAll(Func<FileUrlCacheItem, bool> filter)
        {
            lock (items)
            {
                return items.Values.Where(filter).ToList();
            }
        }

        private void RemoveAll(IEnumerable<string> keys)
        {
            lock (items)
            {
                foreach (var key in keys)
                {
                    var item = items.GetValueOrDefault(key);
                    if (item != null)
                    {
                        // Detaching SaveAction stops a refresh still running on a removed item
                        // from triggering another save.
                        item.SaveAction = null;
                        items.Remove(key);
                    }
                }
            }

            TriggerSave();
        }


        private async Task RefreshAsync(FileUrlCacheItem item, QueueId queueId, CancellationToken token,
            bool forceRefresh = false)
        {
            if (await item.RefreshAsync(queueId, token, forceRefresh))
            {
                // ItemRefreshed fires only when the item reports a completed, successful download.
                ItemRefreshed?.Invoke(this, new FileUrlCacheEventArgs(item.Data.Url, item.FilePath));
            }
        }

        private void TriggerSave()
        {
            saveCallback?.Invoke();
        }

        private void Save()
        {
            // We minimize the lock duration, so that lock(items) is not held during file writing
            List<FileUrlCacheItemData> itemsData;
            lock (items)
            {
                // Sorting by key keeps the order in the JSON file stable between saves.
                itemsData = items.Values.Select(i => i.Data).OrderBy(d => d.Key).ToList();
            }
            lock (fileAccessLock)
            {
                FilesystemUtils.SimpleJsonSave(itemsFilePath, itemsData);
            }
        }

        private static bool TryEnumerateDirectory(string path, out IEnumerable<string> files)
        {
            try
            {
                // Returns false when listing the directory throws, and DeleteUnused then deletes
                // nothing.
                files = Directory.EnumerateFiles(path);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(e, "{Name} failed: {Message}", nameof(TryEnumerateDirectory), e.StrictToString());
                files = null;
                return false;
            }
        }
    }
}
