/*
 * Wraps a DownloaderToLargeFile so that RouteVideoManager can download a video into a single file.
 * It builds the inner downloader from the video info's URL with a fixed part size, then passes
 * every property, setter and call straight through to it. Its only extra step is to log an error
 * when a download returns NotModified.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using SydenorLib.Logging;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Logging.Metrics;

namespace Sydenor.Backend.Video
{
    public class VideoDownloaderToFile : IFileDownloader
	{
		private static readonly ILogger Log = SydenorLogger.GetLogger();

		private readonly DownloaderToLargeFile downloader;
		public VideoDownloaderToFile(RouteVideoInfo info, string filePath, IMetricManager metricManager)
		{
			// The part size is 150,000,000 bytes. It is fixed here and cannot be set through this
			// wrapper.
			downloader = new DownloaderToLargeFile(info.Url, filePath, metricManager, partSize: 150000000); //150mb
		}
		
		
		public Uri RequestUri => downloader.RequestUri;
		
		public long DownloadedBytes => downloader.DownloadedBytes;

		public DownloaderRetryPolicy RetryPolicy
		{
			get => downloader.RetryPolicy;
			set => downloader.RetryPolicy = value;
		}

		public TimeSpan RequestTimeout
		{
			get => downloader.RequestTimeout;
			set => downloader.RequestTimeout = value;
		}

		public string ETag => downloader.ETag;
		
		public DateTimeOffset? LastModified => downloader.LastModified;
		
		public async Task<long> GetFileSizeAsync(QueueId queueId, CancellationToken ct)
		{
			return await downloader.GetFileSizeAsync(queueId, ct).ConfigureAwait(false);
		}

		/// <summary>
		/// Any result, NotModified included, is returned unchanged. The manager's
		/// GetVideoDownloadStatus later maps NotModified to Failed.
		/// </summary>
		public async Task<DownloaderResult> DownloadAsync(QueueId queueId, long from, CancellationToken ct)
		{
			var result = await downloader.DownloadAsync(queueId, from, ct).ConfigureAwait(false);
			if (result.Status == DownloaderResultStatus.NotModified)
			{
				Log.Error(nameof(VideoDownloaderToFile) + " should never be {DownloaderStatus}",
					DownloaderResultStatus.NotModified);
			}

			return result;
		}
		
		/// <summary>
		/// The setter writes through to the inner downloader, so the value CancelVideoDownload sets
		/// at cancel time reaches the running download.
		/// </summary>
		public bool KeepTempFile
		{
			get => downloader.KeepTempFile;
			set => downloader.KeepTempFile = value;
		}

		public string FilePath => downloader.FilePath;

		public FileDownloaderValidator Validator => downloader.Validator;
	}
}
