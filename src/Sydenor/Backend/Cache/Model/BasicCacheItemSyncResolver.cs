/*
 * Keeps one cache's items consistent across concurrent callers: queries, instant reads and
 * manipulations all go through the sync lock over three maps, namely the records of every known
 * item, the values loaded into memory and the queries now running. A query loads a known value
 * lazily through GetLoaded, then resolves, refreshes or only marks it used. Store then writes the
 * item and its record back and evicts the least recently used items once the total size is passed.
 * Deletes and invalidations change the maps and the metadata provider together. Add-or-update runs
 * outside the lock under its own semaphore, because it awaits a caller's update function between
 * its steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Cache.Common;
using Sydenor.Backend.Common.Cancellation;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Utils.DateTimeHelper;
using SydenorLib.Logging;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>
    /// The state of one cache. It knows every item by its metadata record (kept by the metadata provider) and holds the
    /// values got so far in memory; the item provider gets, refreshes, loads and deletes the values.
    /// An item is valid for its validity time after its last update, and is cleaned when unused for its life time
    /// (the setup's defaults when the item has none; zero means no limit). Queries for the same item share one run.
    /// </summary>
    public class BasicCacheItemSyncResolver<K, T> : ICacheItemSyncResolver<K, T> where K : ISydenorCacheKey
    {
        /// <summary>
        /// Joined to the cache's absolute path in Init when setup.Persist is set.
        /// </summary>
        private const string MetaDataFileName = "metadata.json";

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly SydenorCacheSetup setup;
        private readonly ISydenorCacheItemProvider<K, T> itemProvider;
        private readonly ISydenorCacheMetaDataProvider metaDataProvider;
        private readonly ICancellationTokenProvider cancellationTokenProvider;
        private readonly ICurrentDateTimeProvider currentDateTimeProvider;

        /// <summary>
        /// Guards records, items and queries; every method marked as under the lock expects its
        /// caller to hold it. Monitor locks are re-entrant, so RunQueryAsync can take the lock
        /// again while QueryAsync already holds it on the same thread.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Kept apart from sync because add-or-update awaits between its steps, and a lock
        /// statement cannot span an await.
        /// </summary>
        private readonly SemaphoreSlim addOrUpdateSync = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Every known item by key, whether or not its value is in memory; Count and Contains read
        /// only this map.
        /// </summary>
        private readonly Dictionary<string, ISydenorCacheItem> records = new Dictionary<string, ISydenorCacheItem>();
        /// <summary>
        /// Values loaded so far; a key here has a record too, since GetLoaded only loads known
        /// records and Store and Delete change both maps together.
        /// </summary>
        private readonly Dictionary<string, ISydenorCacheItem<K, T>> items = new Dictionary<string, ISydenorCacheItem<K, T>>();
        /// <summary>
        /// The running query per key, so concurrent queries for one key share one task;
        /// RunQueryAsync removes its own entry when it ends.
        /// </summary>
        private readonly Dictionary<string, Task<ISydenorCacheItem<K, T>>> queries = new Dictionary<string, Task<ISydenorCacheItem<K, T>>>();

        public BasicCacheItemSyncResolver(SydenorCacheSetup setup, ISydenorCacheItemProvider<K, T> itemProvider,
            ISydenorCacheMetaDataProvider metaDataProvider, ICancellationTokenProvider cancellationTokenProvider,
            ICurrentDateTimeProvider currentDateTimeProvider)
        {
            this.setup = setup;
            this.itemProvider = itemProvider;
            this.metaDataProvider = metaDataProvider;
            this.cancellationTokenProvider = cancellationTokenProvider;
            this.currentDateTimeProvider = currentDateTimeProvider;
            Init();
        }

        /// <summary>
        /// Counts records, so it includes items whose values were never loaded and may turn out to
        /// be missing when loaded.
        /// </summary>
        public int Count
        {
            get
            {
                lock (sync)
                {
                    return records.Count;
                }
            }
        }

        /// <summary>
        /// True for a known record even when its value is not in memory; GetLoaded can still drop
        /// that record later if the provider cannot load the value.
        /// </summary>
        public bool Contains(K id)
        {
            lock (sync)
            {
                return records.ContainsKey(id.Key);
            }
        }

        /// <summary>
        /// Never resolves or refreshes, and ignores validity: an unknown key or an unloadable value
        /// gives null. A hit is stamped as used and stored, which can evict other items through
        /// ClearOverSize.
        /// </summary>
        public ISydenorCacheItem<K, T> GetInstantly(K id)
        {
            lock (sync)
            {
                ISydenorCacheItem<K, T> item = GetLoaded(id);
                return item == null ? null : Store(Used(item));
            }
        }

        public Task<ISydenorCacheItem<K, T>> QueryAsync(CacheItemQuery<K> query, CancellationToken ct)
        {
            Task<ISydenorCacheItem<K, T>> task;
            lock (sync)
            {
                if (!queries.TryGetValue(query.Id.Key, out task))
                {
                    task = RunQueryAsync(query);
                    // RunQueryAsync completes synchronously when the item is loaded and valid,
                    // because it then reaches no await; its finally has already removed the key,
                    // so keeping the finished task here would leave it in queries and hand every
                    // later query the same old result.
                    if (!task.IsCompleted)
                    {
                        queries[query.Id.Key] = task;
                    }
                }
            }

            // the caller's token stops its waiting only: the shared run goes on and its value stays cached
            return task.WaitAsync(ct);
        }

        public async Task ManipulateCacheAsync(CacheManipulation<K> manipulation, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Add-or-update is handled here in full, its scope interval included, so it returns
            // before the switch and the interval at the end.
            if (manipulation is AddOrUpdateCacheManipulation<K, T> addOrUpdate)
            {
                // one add-or-update at a time: each reads the value that the one before stored
                await addOrUpdateSync.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await AddOrUpdateAsync(addOrUpdate).ConfigureAwait(false);
                }
                finally
                {
                    addOrUpdateSync.Release();
                }
                return;
            }

            // The other kinds run wholly under the lock, so a query never reads a half-deleted or
            // half-invalidated set of maps.
            lock (sync)
            {
                switch (manipulation.Type)
                {
                    case CacheManipulationType.DeleteItem:
                        Delete(records.Values.Where(r => r.Key == manipulation.Id.Key).ToList());
                        break;
                    case CacheManipulationType.DeleteAll:
                        Delete(records.Values.ToList());
                        break;
                    case CacheManipulationType.InvalidateItem:
                        Invalidate(records.Values.Where(r => r.Key == manipulation.Id.Key).ToList());
                        break;
                    case CacheManipulationType.InvalidateAll:
                        Invalidate(records.Values.ToList());
                        break;
                    case CacheManipulationType.CleanUnused:
                        // One instant is used for every record, so the set of unused items is
                        // fixed by a single time.
                        DateTimeOffset now = Now();
                        Delete(records.Values.Where(r => !IsAlive(r, now)).ToList());
                        break;
                    case CacheManipulationType.CheckAndClearOverSize:
                        // Null holds no key back, so any item, the newest included, may be
                        // evicted.
                        ClearOverSize(null);
                        break;
                }
            }

            manipulation.Scope?.AddInterval(manipulation.Type.ToString());
        }

        private void Init()
        {
            // With persistence off, the metadata provider is given a null path.
            string source = setup.Persist
                ? Path.Combine(setup.CreateCachePathAbsolute(AppConfig.DataDir), MetaDataFileName)
                : null;

            lock (sync)
            {
                foreach (ISydenorCacheItem record in metaDataProvider.Init(source))
                {
                    records[record.Key] = record;
                }

                if (setup.InvalidateDataOnStartUp)
                {
                    // only the metadata outlives a session: the values are refreshed, the unused items go
                    DateTimeOffset now = Now();
                    // Values are deleted before the records go, because DeleteValues rebuilds each
                    // id from its record; items is still empty at this point, so IdOf falls back
                    // to the key.
                    List<ISydenorCacheItem> unused = records.Values.Where(r => !IsAlive(r, now)).ToList();
                    DeleteValues(unused);
                    metaDataProvider.DeleteItemsInvalidateOthers(unused);
                    unused.ForEach(r => records.Remove(r.Key));
                    // The loop writes into records, so it runs over a copy of the values.
                    records.Values.ToList().ForEach(r => records[r.Key] = Invalidated(r));
                }
            }

            Log.Debug("SydenorCache {Name} initialized with {Count} items", setup.Name, records.Count);
        }

        private async Task<ISydenorCacheItem<K, T>> RunQueryAsync(CacheItemQuery<K> query)
        {
            try
            {
                K id = query.Id;
                ISydenorCacheItem<K, T> item;
                lock (sync)
                {
                    item = GetLoaded(id);
                }

                DateTimeOffset now = Now();
                // A missing item is always resolved. A loaded one is refreshed when stale, or on a
                // forced query only if the force-refresh limit allows it; e.g. with a 1-minute
                // limit and an update 30 s ago, a forced query returns the cached value
                // unrefreshed.
                bool refresh = item != null && (query.ForceRefresh ? IsForceRefreshAllowed(item, now) : !IsValid(item, now));
                query.Scope?.WithItemRefreshed(refresh);

                ISydenorCacheItem<K, T> result;
                if (item == null)
                {
                    // Provider calls take the operation token and not any caller's token, since
                    // the run is shared between callers.
                    result = await itemProvider.ResolveAsync(id, OperationToken()).ConfigureAwait(false);
                    query.Scope?.AddInterval("Resolved");
                }
                else if (refresh)
                {
                    result = await itemProvider.Refresh(item, OperationToken()).ConfigureAwait(false);
                    query.Scope?.AddInterval("Refreshed");
                }
                else
                {
                    result = Used(item);
                }

                lock (sync)
                {
                    // Every branch ends in Store, so a resolved or refreshed item gets its record
                    // and may evict older ones.
                    return Store(result);
                }
            }
            finally
            {
                // Runs on success and on failure alike, so a failed run is not handed to later
                // queries; they start a new one.
                lock (sync)
                {
                    queries.Remove(query.Id.Key);
                }
            }
        }

        private async Task AddOrUpdateAsync(AddOrUpdateCacheManipulation<K, T> manipulation)
        {
            ISydenorCacheItem<K, T> old;
            lock (sync)
            {
                // The old value is read under the lock, but the lock is released before the update
                // function runs, since that function is awaited.
                old = GetLoaded(manipulation.Id);
            }

            // Without an update function, Data is stored as given; with one, the function gets the
            // current value, or default(T) when the item is unknown or its value cannot be loaded.
            T value = manipulation.UpdateFnc == null
                ? manipulation.Data
                : await manipulation.UpdateFnc(old == null ? default : old.Get()).ConfigureAwait(false);

            // Add is chosen for a new key and Update for an existing one, which is given the old
            // item.
            ISydenorCacheItem<K, T> item = old == null
                ? itemProvider.Add(manipulation.Id, value)
                : itemProvider.Update(value, old);

            lock (sync)
            {
                Store(item);
            }

            manipulation.Scope?.AddInterval(manipulation.Type.ToString());
        }

        /// <summary>The item with its value in memory, loaded from the item provider when only its record is known. Under the lock.</summary>
        private ISydenorCacheItem<K, T> GetLoaded(K id)
        {
            if (items.TryGetValue(id.Key, out ISydenorCacheItem<K, T> item))
            {
                return item;
            }

            if (!records.TryGetValue(id.Key, out ISydenorCacheItem record))
            {
                return null;
            }

            // Definition carries the record's fields with no value, which is what the provider
            // gets in order to load it.
            item = itemProvider.Load(Definition(id, record));
            if (item == null)
            {
                // the value was not kept: the record is of no use
                records.Remove(id.Key);
                metaDataProvider.Delete(new[] { record });
                return null;
            }

            items[id.Key] = item;
            return item;
        }

        /// <summary>Keeps the item and its record, then makes room if the cache is over its size. Under the lock.</summary>
        private ISydenorCacheItem<K, T> Store(ISydenorCacheItem<K, T> item)
        {
            // The record is rebuilt from the item, so a new LastUsed or a cleared LastUpdated on
            // the item reaches the metadata provider too.
            ISydenorCacheItem record = new SydenorCacheMetaDataItem(item);
            items[item.Key] = item;
            records[item.Key] = record;
            metaDataProvider.AddOrUpdate(new[] { record });
            // The stored item's key is held back, so storing it cannot evict it, even when it
            // alone is over the total size.
            ClearOverSize(item.Key);
            return item;
        }

        /// <summary>Deletes the least recently used items (but keepKey) until the cache fits its total size. Under the lock.</summary>
        private void ClearOverSize(string keepKey)
        {
            // A total size of zero or less means no limit.
            if (setup.TotalSize <= 0)
            {
                return;
            }

            long total = records.Values.Sum(r => r.Size);
            List<ISydenorCacheItem> oversize = new List<ISydenorCacheItem>();
            // Oldest use first. E.g. limit 100, A 40 (oldest), B 30 and the kept C 50: the total
            // of 120 is over, A goes and leaves 80, and the loop stops, so only A is deleted.
            foreach (ISydenorCacheItem record in records.Values.Where(r => r.Key != keepKey).OrderBy(r => r.LastUsed))
            {
                if (total <= setup.TotalSize)
                {
                    break;
                }

                oversize.Add(record);
                total -= record.Size;
            }

            Delete(oversize);
        }

        /// <summary>Under the lock.</summary>
        private void Delete(List<ISydenorCacheItem> toDelete)
        {
            // An empty list makes no provider calls.
            if (toDelete.Count == 0)
            {
                return;
            }

            // Values go first, while items still holds them, so IdOf can return each real id.
            DeleteValues(toDelete);
            metaDataProvider.Delete(toDelete);
            foreach (ISydenorCacheItem record in toDelete)
            {
                records.Remove(record.Key);
                items.Remove(record.Key);
            }
        }

        private void DeleteValues(List<ISydenorCacheItem> toDelete)
        {
            foreach (ISydenorCacheItem record in toDelete)
            {
                // A failing delete is logged and skipped, so the remaining values are still
                // deleted and every record is still removed.
                try
                {
                    itemProvider.Delete(Definition(IdOf(record), record));
                }
                catch (Exception e)
                {
                    Log.Warn(e, "SydenorCache {Name}: cannot delete the value of item {Key}", setup.Name, record.Key);
                }
            }
        }

        /// <summary>Under the lock.</summary>
        private void Invalidate(List<ISydenorCacheItem> toInvalidate)
        {
            foreach (ISydenorCacheItem record in toInvalidate)
            {
                records[record.Key] = Invalidated(record);
                if (items.TryGetValue(record.Key, out ISydenorCacheItem<K, T> item))
                {
                    // The in-memory copy loses LastUpdated too; otherwise GetLoaded would return
                    // it and IsValid would still find it fresh. Its value is kept, so the next
                    // query refreshes it instead of resolving it again.
                    items[record.Key] = new BasicCacheItem<K, T>(item, item.Get()) { LastUpdated = null };
                }
            }

            metaDataProvider.InvalidateItems(toInvalidate);
        }

        private static ISydenorCacheItem Invalidated(ISydenorCacheItem record)
        {
            return new SydenorCacheMetaDataItem(record) { LastUpdated = null };
        }

        private ISydenorCacheItem<K, T> Used(ISydenorCacheItem<K, T> item)
        {
            // Returns a new item stamped with the current time and leaves the given one unchanged.
            return new BasicCacheItem<K, T>(item, item.Get()) { LastUsed = Now() };
        }

        /// <summary>
        /// The id of a record's item: known when its value is in memory; else rebuilt from the key where K is a
        /// string key, default otherwise (then only the record's other fields say what to delete).
        /// </summary>
        private K IdOf(ISydenorCacheItem record)
        {
            if (items.TryGetValue(record.Key, out ISydenorCacheItem<K, T> item))
            {
                return item.Id;
            }

            return new SydenorCacheStringKey(record.Key) is K id ? id : default;
        }

        private static ISydenorCacheItem<K> Definition(K id, ISydenorCacheItem record)
        {
            return new BasicCacheItem<K, T>(new SydenorCacheItemSettings<K>
            {
                Id = id,
                LocalStoreId = record.LocalStoreId,
                ETag = record.ETag,
                CreatedAt = record.CreatedAt,
                LastUpdated = record.LastUpdated,
                LastUsed = record.LastUsed,
                Size = record.Size,
                LifeTime = record.LifeTime,
                ValidityTime = record.ValidityTime
            }, default);
        }

        private bool IsValid(ISydenorCacheItem item, DateTimeOffset now)
        {
            // An item without its own validity time uses the setup's default, and when both are
            // zero or less it never goes stale; a null LastUpdated, as left by invalidation,
            // always makes it invalid. E.g. default 10 minutes and an update 12 minutes ago:
            // invalid, so the item is refreshed.
            TimeSpan validity = item.ValidityTime > TimeSpan.Zero ? item.ValidityTime : setup.DefaultItemValidityTime;
            return item.LastUpdated.HasValue && (validity <= TimeSpan.Zero || now - item.LastUpdated.Value < validity);
        }

        private bool IsAlive(ISydenorCacheItem item, DateTimeOffset now)
        {
            // Same fallback for the life time, measured from LastUsed; zero or less means it is
            // never cleaned. E.g. 7 days and a last use 8 days ago: not alive, so CleanUnused and
            // the startup pass delete it.
            TimeSpan lifeTime = item.LifeTime > TimeSpan.Zero ? item.LifeTime : setup.DefaultItemLifeTime;
            return lifeTime <= TimeSpan.Zero || now - item.LastUsed < lifeTime;
        }

        private bool IsForceRefreshAllowed(ISydenorCacheItem item, DateTimeOffset now)
        {
            // A forced refresh is allowed for an invalidated item, when no limit is set, or once
            // the limit has passed since the last update.
            return !item.LastUpdated.HasValue || setup.ForceRefreshTimeLimit <= TimeSpan.Zero ||
                   now - item.LastUpdated.Value >= setup.ForceRefreshTimeLimit;
        }

        /// <summary>A per-user cache's work stops when the user logs out.</summary>
        private CancellationToken OperationToken()
        {
            // An empty uid means the cache is not per user, so its work is never cancelled this
            // way.
            return string.IsNullOrEmpty(setup.FirebaseUid) ? CancellationToken.None : cancellationTokenProvider.GetUserOperationToken();
        }

        private DateTimeOffset Now()
        {
            // Every time check goes through the provider, so validity and life times follow the
            // provider's clock.
            return currentDateTimeProvider.GetNow();
        }
    }
}
