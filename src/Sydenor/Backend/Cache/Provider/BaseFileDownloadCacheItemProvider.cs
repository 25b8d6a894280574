/*
 * Downloads remote files into the cache data directory and describes each one as a cache item
 * whose value is the local file path. Subclasses supply only how a key maps to a remote URI and to
 * a local file name. ResolveAsync performs the first download, and Refresh downloads again into
 * the same path, passing on the stored ETag and last-updated time. Load rebuilds an item from
 * metadata only if its file is still on disk, and Delete removes the file. Every download goes
 * through the queue chosen at construction.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using NLog;
using Sydenor.Backend.Cache.Model;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Utils.DateTimeHelper;
using SydenorLib.Logging;
using SydenorLib.Utils;

namespace Sydenor.Backend.Cache.Provider
{
    public abstract class BaseFileDownloadCacheItemProvider<K> : BaseCacheItemProvider<K, string> where K : ISydenorCacheKey
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Absolute data directory, computed once at construction; every local file path from
        /// GetLocalFileId is built under it.
        /// </summary>
        private readonly string baseDataDir;
        private readonly ICurrentDateTimeProvider currentDateTimeProvider;
        /// <summary>
        /// Queue passed to every download; it defaults to QueueId.Models when a subclass gives
        /// none.
        /// </summary>
        private readonly QueueId downloaderQueue;

        protected abstract string CreateLocalFileId(string id);
        protected abstract string CreateFileUri(string id);

        protected BaseFileDownloadCacheItemProvider(ICurrentDateTimeProvider currentDateTimeProvider, SydenorCacheSetup setup, QueueId downloaderQueue = QueueId.Models) : base(setup)
        {
            baseDataDir = CacheSetup.CreateCachePathAbsolute(AppConfig.DataDir);
            this.currentDateTimeProvider = currentDateTimeProvider;
            this.downloaderQueue = downloaderQueue;
        }

        public override async Task<ISydenorCacheItem<K, string>> ResolveAsync(K id, CancellationToken ct)
        {
            var fileUri = CreateFileUri(id.Key);


            var localFileId = GetLocalFileId(id.Key);

            var downloader = new DownloaderToFile(fileUri, localFileId);

            // StartNew with an async lambda returns a task of a task. Unwrap makes the await wait
            // for the download itself to finish, not merely for it to start. LongRunning is a
            // scheduling hint for the started work.
            var result = await Task.Factory
                .StartNew(async () => await downloader.DownloadAsync(downloaderQueue, ct).ConfigureAwait(false), TaskCreationOptions.LongRunning)
                .Unwrap();

            // Only Downloaded counts as success for a first fetch. Any other status is logged and
            // turned into an ArgumentException, so no item is created for a failed download.
            var success = result.Status == DownloaderResultStatus.Downloaded;
            if (!success)
            {
                Log.Warn("Item with id: {Id} can not be downloaded status: {Status}, error message: [{ErrorCode}] {ErrorText}",
                    id,
                    result.Status,
                    result.ErrorCode,
                    result.ErrorText);

                throw new ArgumentException($"Item with id: {id} can not be downloaded");
            }


            var now = (DateTimeOffset)currentDateTimeProvider.GetNow();
            // CreatedAt, LastUpdated and LastUsed share one timestamp. Size and ETag are read from
            // the downloader after the download, and lifetime and validity come from the cache
            // setup defaults.
            var resultItem = new BasicCacheItem<K, string>(new SydenorCacheItemSettings<K>
            {
                Id = id,
                LocalStoreId = localFileId,
                CreatedAt = now,
                LastUpdated = now,
                Size = downloader.ContentLength,
                LastUsed = now,
                ETag = downloader.ETag,
                LifeTime = CacheSetup.DefaultItemLifeTime,
                ValidityTime = CacheSetup.DefaultItemValidityTime
            }, localFileId);


            return resultItem;
        }

        public override async Task<ISydenorCacheItem<K, string>> Refresh(ISydenorCacheItem<K, string> item, CancellationToken ct)
        {
            var fileUri = CreateFileUri(item.Id.Key);

            // The stored ETag and last-updated time are handed to the downloader, and the download
            // targets the item's existing local path rather than a newly built one.
            var downloader = new DownloaderToFile(fileUri, item.LocalStoreId)
            {
                ETag = item.ETag,
                LastModified = item.LastUpdated
            };

            var result = await Task.Factory
                .StartNew(async () => await downloader.DownloadAsync(downloaderQueue, ct).ConfigureAwait(false), TaskCreationOptions.LongRunning)
                .Unwrap();

            var now = (DateTimeOffset)currentDateTimeProvider.GetNow();
            // The copy is stamped with the current time before the status check. On NotModified,
            // LastUpdated therefore still moves to now even though no content was fetched.
            var resultItem = new BasicCacheItem<K, string>(item, item.LocalStoreId)
            {
                LastUpdated = now,
                LastUsed = now
            };

            // Unlike ResolveAsync, a NotModified status also counts as success here.
            var success = result.Status == DownloaderResultStatus.Downloaded || result.Status == DownloaderResultStatus.NotModified;
            if (!success)
            {
                Log.Warn("Item with id: {Id} can not be downloaded status: {Status}, error message: [{ErrorCode}] {ErrorText}",
                    item.Id,
                    result.Status,
                    result.ErrorCode,
                    result.ErrorText);

                throw new ArgumentException($"Item with id: {item.Id} can not be downloaded");
            }


            // Only a fresh download changes ETag and Size; on NotModified the values copied from
            // the old item are kept.
            switch (result.Status)
            {
                case DownloaderResultStatus.Downloaded:
                    resultItem.ETag = downloader.ETag;
                    resultItem.Size = downloader.ContentLength;
                    break;

                case DownloaderResultStatus.NotModified:
                    break;
            }

            return resultItem;
        }


        public override ISydenorCacheItem<K, string> Load(ISydenorCacheItem<K> itemDef)
        {
            // Null is returned when the definition is missing, its key is empty, or its file no
            // longer exists. An item whose file was removed outside the cache is therefore not
            // restored.
            if (itemDef == null || (string.IsNullOrEmpty(itemDef.Id.Key) || !System.IO.File.Exists(itemDef.LocalStoreId)))
            {
                return null;
            }

            return new BasicCacheItem<K, string>(itemDef, itemDef.LocalStoreId);
        }

        public override void Delete(ISydenorCacheItem<K> item)
        {
            FileUtils.DeleteFile(item.LocalStoreId);
        }

        public override ISydenorCacheItem<K, string> Update(string newValue, ISydenorCacheItem<K> oldCacheItem)
        {
            throw new NotImplementedException("Update method for file downloader provider is not implemented");
        }

        public override ISydenorCacheItem<K, string> Add(K id, string newValue, ApiOperationResponseMetadata apiMetadata = null)
        {
            throw new NotImplementedException("Add method for file downloader provider is not implemented");
        }
        private string GetLocalFileId(string id)
        {
            // Path.Combine returns the second part alone when it is rooted, so a subclass
            // returning an absolute name bypasses baseDataDir. A relative name such as a/b.bin
            // ends up under the data directory.
            var localFileName = CreateLocalFileId(id);

            return System.IO.Path.Combine(baseDataDir, localFileName);
        }
    }
}
