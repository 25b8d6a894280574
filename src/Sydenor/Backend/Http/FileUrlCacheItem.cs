/*
 * Represents one cached file: its persisted FileUrlCacheItemData and its path, the cache directory
 * joined with the key. RefreshAsync downloads the URL with DownloaderToFile, passing the stored
 * ETag and Last-Modified. It then records the refresh time and any new header values and calls
 * SaveAction so the owning cache writes its index. An AsyncManualResetEvent that starts set lets
 * only one refresh of the item proceed at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Http.RequestManager;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;

namespace Sydenor.Backend.Http
{
    public class FileUrlCacheItem
    {
        private readonly TimeSpan localValidTimeSpan;
        private readonly AsyncManualResetEvent refreshEvent = new AsyncManualResetEvent(true);
        private readonly DownloaderRetryPolicy retryPolicy;

        public Action SaveAction;

        public FileUrlCacheItem(string dirPath, string key, string url, TimeSpan validTime, DownloaderRetryPolicy retryPolicy)
            : this(dirPath, new FileUrlCacheItemData { Key = key, Url = url, LastRefreshed = DateTime.MinValue },
                validTime, retryPolicy)
        {
        }

        public FileUrlCacheItem(string dirPath, FileUrlCacheItemData data, TimeSpan validTime, DownloaderRetryPolicy retryPolicy)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            FilePath = Path.Combine(dirPath, data.Key);

            localValidTimeSpan = validTime;
            this.retryPolicy = retryPolicy;
        }

        public FileUrlCacheItemData Data { get; }

        public string FilePath { get; }

        public bool NotFound { get; private set; }

        public async Task<bool> RefreshAsync(QueueId queueId, CancellationToken token,
            bool forceRefresh)
        {
            // Cancellation is checked after the wait but before the reset, so a cancelled caller
            // leaves the event set; a caller whose CheckAndReset fails returns false without
            // downloading.
            await refreshEvent.WaitAsync();
            token.ThrowIfCancellationRequested();

            if (!refreshEvent.CheckAndReset())
            {
                return false;
            }

            try
            {
                // A caller that waited behind another refresh sees the updated LastRefreshed here
                // and skips the download unless forced.
                if (!forceRefresh && !ShouldRefresh(DateTime.UtcNow))
                {
                    return false;
                }

                if (string.IsNullOrEmpty(Data.Url))
                {
                    SydenorLogger.GetLogger(this).Error("No Url for: {Key}", Data.Key);
                    return false;
                }

                var downloader = new DownloaderToFile(Data.Url, FilePath)
                {
                    ETag = Data.ETag,
                    LastModified = Data.LastModified,
                    RetryPolicy = retryPolicy
                };

                downloader.CheckFile();

                DownloaderResult result = await downloader.DownloadAsync(queueId, token);
                // NotFound is rewritten on every attempt that returns a result, so a later success
                // clears it.
                NotFound = result.ErrorCode == HttpStatusCode.NotFound;
                if (result.IsError || result.IsCancelled)
                {
                    return false;
                }

                // Failed or cancelled downloads keep the old timestamp, so the item stays stale
                // and is retried on the next request.
                Data.LastRefreshed = DateTime.UtcNow;

                var newETag = downloader.ETag;
                if (newETag != null && newETag != Data.ETag)
                {
                    Data.ETag = newETag;
                }

                var newLastModified = downloader.LastModified?.UtcDateTime;
                if (newLastModified.HasValue && newLastModified != Data.LastModified)
                {
                    Data.LastModified = newLastModified;
                }
            }
            finally
            {
                // The event is set again on every exit path, exceptions included, while the save
                // below runs only after a successful pass.
                refreshEvent.Set();
            }

            SaveAction?.Invoke();
            return true;
        }

        public bool ShouldRefresh(DateTime time)
        {
            // Example: refreshed at 10:00 with a one-hour valid time, the item becomes stale just
            // after 11:00.
            return Data == null ||
                   Data.LastRefreshed + localValidTimeSpan < time;
        }

        public bool LastRefreshedBefore(DateTime time)
        {
            return Data.LastRefreshed < time;
        }
    }
}
