/*
 * Contract for a resumable download of one URL to one file: its progress, retry and timeout
 * settings, conditional-request validators, a size query and a download from a given offset, each
 * call taking the QueueId of the queue to use.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Http.RequestManager;

namespace Sydenor.Backend.Http
{
    /// <summary>A resumable download of one URL to one file.</summary>
    public interface IFileDownloader
    {
        Uri RequestUri { get; }

        long DownloadedBytes { get; }

        DownloaderRetryPolicy RetryPolicy { get; set; }

        TimeSpan RequestTimeout { get; set; }

        string ETag { get; }

        DateTimeOffset? LastModified { get; }

        bool KeepTempFile { get; set; }

        Task<long> GetFileSizeAsync(QueueId queueId, CancellationToken ct);

        Task<DownloaderResult> DownloadAsync(QueueId queueId, long from, CancellationToken ct);
    }
}
