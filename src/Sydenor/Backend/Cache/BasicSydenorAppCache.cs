/*
 * Exposes the ISydenorCache operations on top of a BasicCacheItemSyncResolver that the constructor
 * builds from the item and metadata providers. Each read or write becomes a query (CacheItemQuery)
 * or a manipulation (CacheManipulation, AddOrUpdateCacheManipulation) sent to that resolver. Most
 * public methods first open a metric scope tagged with the cache name and pass it along, so the
 * resolver reports into the same interval. GetAsync and GetForceRefreshAsync await the resolver,
 * while Get and GetCacheItem take what it holds right now. CleanUpAsync runs the unused-item clean
 * before the oversize clean.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Cache.Model;
using Sydenor.Backend.Common.Cancellation;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Utils.DateTimeHelper;
using SydenorLib.Logging;

namespace Sydenor.Backend.Cache
{
    /// <summary>
    /// Basic app cache implementation.
    /// </summary>
    /// <typeparam name="K">Id type</typeparam>
    public class BasicSydenorAppCache<K, T> : ISydenorCache<K, T> where K : ISydenorCacheKey
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Only route to cache state: the class keeps no items of its own, so Count, Exist and
        /// every read or write go through this resolver.
        /// </summary>
        private readonly ICacheItemSyncResolver<K, T> resolver;
        private readonly IMetricManager metricManager;
        private readonly SydenorCacheSetup setup;
        private readonly ICurrentDateTimeProvider currentDateTimeProvider;
        /// <summary>
        /// Read on every access rather than stored once, and needs both NLog debug level and the
        /// DebugCaching setting before the extra thread-id lines are written.
        /// </summary>
        private static bool Debug => Log.IsDebugEnabled && Settings.AppConfig.DebugCaching;

        public BasicSydenorAppCache(SydenorCacheSetup setup, ISydenorCacheItemProvider<K, T> itemProvider,
            ISydenorCacheMetaDataProvider metaDataProvider, ICancellationTokenProvider cancellationTokenProvider,
            ICurrentDateTimeProvider currentDateTimeProvider, IMetricManager metricManager)
        {
            // The providers are passed only to the resolver, so the rest of this class reaches
            // them through it.
            resolver = new
                BasicCacheItemSyncResolver<K, T>(setup, itemProvider, metaDataProvider, cancellationTokenProvider,
                    currentDateTimeProvider);
            this.metricManager = metricManager;
            this.currentDateTimeProvider = currentDateTimeProvider;
            this.setup = setup;
        }

        /// <summary>
        /// Used only by GetAsync; the log message carries the id, and WithSetup adds the cache name
        /// as a payload parameter.
        /// </summary>
        private IIntervalDurationLogScope CreateGetDurationMetricScope(K id) => 
            metricManager.CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | GetAsync: {Id}", id),
                "GetAsync")
                .WithSetup(setup); 

        public async Task<T> GetAsync(K id, CancellationToken ct = default)
        {
            // This first line is filtered only by NLog's level, unlike the later lines that also
            // check Debug.
            Log.Debug("Try to get item with id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);

            using IIntervalDurationLogScope durationScope = CreateGetDurationMetricScope(id);

            ISydenorCacheItem<K, T> result;

            try
            {
                // The scope goes into the query so that work inside the resolver is measured in
                // the same interval as this call.
                result = await resolver.QueryAsync(CacheItemQuery<K>.GetQuery(id, durationScope), ct)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // On any failure other than cancellation the entry for this id is deleted before
                // rethrowing, so the next GetAsync for it starts from a removed item. If this
                // delete throws in turn, its exception propagates instead of the original one.
                if (e is not OperationCanceledException)
                {
                    await resolver.ManipulateCacheAsync(
                        new CacheManipulation<K>(CacheManipulationType.DeleteItem, durationScope, id), ct);
                }

                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }

            if (Debug)
            {
                Log.Debug("Got item with id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }

            // Checked after the query completes, so a token cancelled during the await throws here
            // even if the resolver already produced an item.
            ct.ThrowIfCancellationRequested();
            
            return result.Get();
        }

        /// <summary>
        ///     Instant returns item by 'id'. Return default object if item with 'id' has not been found in the cache!
        /// </summary>
        /// <param name="id">item's id</param>
        public T Get(K id)
        {
            // Non-blocking read; a missing item gives default(T), for example null for a reference
            // type or 0 for int.
            ISydenorCacheItem<K, T> cacheItem = GetCacheItem(id);
            return cacheItem == null ? default : cacheItem.Get();
        }

        public ISydenorCacheItem<K, T> GetCacheItem(K id)
        {
            if (Debug)
            {
                Log.Debug("Try to instant get item with id: {Id} | ThreadId: {ThreadId}", id,
                    Thread.CurrentThread.ManagedThreadId);
            }

            using IDurationLogScope getMetricScope =
                metricManager.CreateDurationMetricScope(Log.ForInfoEvent().Message("SydenorCache | Get: {Id}", id), "GetCacheItem")
                    .WithSetup(setup);
            // Not awaited, so the metric scope measures only this synchronous lookup.
            var instant = resolver.GetInstantly(id);

            if (Debug)
            {
                Log.Debug("The end of instant get item with id: {Id} | ThreadId: {ThreadId}", id,
                    Thread.CurrentThread.ManagedThreadId);
            }

            return instant;
        }

        public async Task<T> GetForceRefreshAsync(K id, CancellationToken ct = default)
        {
            using IIntervalDurationLogScope durationScope = metricManager
                .CreateIntervalDurationScope(
                    Log.ForInfoEvent().Message("SydenorCache | GetForceRefresh: {Id}", id),
                    "GetForceRefreshAsync")
                .WithSetup(setup);

            // ForceRefreshedGetQuery instead of GetQuery; unlike GetAsync, a failure here is
            // rethrown without deleting the item.
            var item = await resolver.QueryAsync(CacheItemQuery<K>.ForceRefreshedGetQuery(id, durationScope), ct)
                .ConfigureAwait(false);
            // Same late cancellation check as GetAsync: the refreshed item is discarded if the
            // token has fired.
            ct.ThrowIfCancellationRequested();
            return item.Get();
        }

        public async Task DeleteItemAsync(K id, CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to delete item by id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }

            using IIntervalDurationLogScope durationScope = metricManager
                .CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | DeleteItem: {Id}", id), "DeleteItemAsync")
                .WithSetup(setup);

            // Removes only this id; DeleteAllAsync sends the DeleteAll type with no id.
            await resolver.ManipulateCacheAsync(new CacheManipulation<K>(CacheManipulationType.DeleteItem,  durationScope, id), ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("Item with id: {Id} was deleted | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }
        }

        public async Task DeleteAllAsync(CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to delete all items | ThreadId: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
            }

            using IIntervalDurationLogScope durationScope = metricManager
                .CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | DeleteAll"), "DeleteAllAsync")
                .WithSetup(setup);

            // No id is given, so the manipulation applies to the whole cache.
            await resolver.ManipulateCacheAsync(new CacheManipulation<K>(CacheManipulationType.DeleteAll, durationScope), ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("All items were deleted | ThreadId: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
            }
        }

        public async Task InvalidateAllAsync(CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to invalidate all items | ThreadId: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
            }

            using IIntervalDurationLogScope durationScope = metricManager
                .CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | InvalidateAll"), "InvalidateAllAsync")
                .WithSetup(setup);

            // InvalidateAll goes to the resolver like a delete, with its own manipulation type and
            // no id.
            await resolver
                .ManipulateCacheAsync(new CacheManipulation<K>(CacheManipulationType.InvalidateAll, durationScope),
                    ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("All items were invalidate | ThreadId: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
            }
        }

        public async Task InvalidateAsync(K id, CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to invalidate item id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }

            using IIntervalDurationLogScope durationScope = metricManager
                .CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | Invalidate: {Id}", id), "InvalidateAsync")
                .WithSetup(setup);

            // Unlike DeleteItemAsync, this sends InvalidateItem for the id rather than DeleteItem.
            await resolver.ManipulateCacheAsync(new CacheManipulation<K>(CacheManipulationType.InvalidateItem, durationScope, id), ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("Item was id: {Id} invalidated | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }
        }

        public async Task<T> AddOrUpdateAsync(K id, T data, CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to add or update item id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }

            using IIntervalDurationLogScope durationScope = metricManager
                .CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | AddOrUpdate - data: {Id}", id), "AddOrUpdateAsync")
                .WithSetup(setup);

            // The value returned is the same data instance passed in; the cache is not read back.
            await resolver.ManipulateCacheAsync(new AddOrUpdateCacheManipulation<K, T>(id, data, durationScope), ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("Item was added or updated id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }

            return data;
        }

        public async Task<T> AddOrUpdateAsync(K id, Func<T, Task<T>> updateFnc, CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to add or update item id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }

            using IIntervalDurationLogScope durationScope = metricManager
                .CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | AddOrUpdate - fnc: {Id}", id),
                    "AddOrUpdateAsync")
                .WithSetup(setup);

            // Here the resolver gets an update function instead of a value, so the stored result
            // is not known until it is read.
            await resolver.ManipulateCacheAsync(new AddOrUpdateCacheManipulation<K, T>(id, updateFnc, durationScope), ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("Item was added or updated id: {Id} | ThreadId: {ThreadId}", id, Thread.CurrentThread.ManagedThreadId);
            }

            // Reads the result back through GetAsync, which opens its own nested metric scope and,
            // on a non-cancellation failure, deletes the item.
            return await GetAsync(id, ct).ConfigureAwait(false);
        }

        public bool Exist(K id)
        {
            // Plain pass-through: no metric scope and no debug logging.
            return resolver.Contains(id);
        }

        public async Task CleanUnusedItemsAsync(CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to clean unused items | Thread: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
            }

            IIntervalDurationLogScope textScope = metricManager.CreateIntervalDurationScope(
                    Log.ForInfoEvent().Message("SydenorCache | clean unused items"), "CleanUnusedItemsAsync")
                .WithSetup(setup);

            // The scope is created without a using block here, unlike the other operations.
            await resolver.ManipulateCacheAsync(new CacheManipulation<K>(CacheManipulationType.CleanUnused, textScope), ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("Unused items was clean up | Thread: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
            }
        }

        public async Task CleanOversizeItemsAsync(CancellationToken ct = default)
        {
            if (Debug)
            {
                Log.Debug("Try to clean oversize items | ThreadId: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
            }

            using IIntervalDurationLogScope durationScope = metricManager
            .CreateIntervalDurationScope(Log.ForInfoEvent().Message("SydenorCache | clean oversize items"), "CleanOversizeItemsAsync")
            .WithSetup(setup);

            // CheckAndClearOverSize is how the resolver is asked to enforce the configured size
            // limit.
            await resolver.ManipulateCacheAsync(new CacheManipulation<K>(CacheManipulationType.CheckAndClearOverSize, durationScope), ct).ConfigureAwait(false);

            if (Debug)
            {
                Log.Debug("Oversize items was clean up | ThreadId: {ThreadId}:", Thread.CurrentThread.ManagedThreadId);
            }
        }

        public async Task CleanUpAsync(CancellationToken ct = default)
        {
            using IDurationLogScope durationScope = metricManager.CreateDurationMetricScope(
                    Log.ForInfoEvent().Message("SydenorCache | clean up"), "CleanUpAsync")
                .WithSetup(setup);

            // Unused items are removed first, so the oversize check that follows sees the cache
            // after that removal. Each inner call opens its own scope nested inside this one.
            await CleanUnusedItemsAsync(ct).ConfigureAwait(false);

            // Runs only if the unused clean finished without throwing, since an exception there
            // skips this step.
            await CleanOversizeItemsAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Taken straight from the resolver on each read.
        /// </summary>
        public int Count => resolver.Count;
    }
}
