/*
 * DownloadAsync runs DownloadOnceAsync either once or through the retry policy. Each attempt works
 * out its resume offset from the kept temporary file, builds the request with CreateRequest and
 * sends it through the request manager. It then streams the body into the temporary file and
 * checks the byte count against the expected end before Finish moves the file into place. Each
 * attempt resets and rewrites the instance's shared state: downloadedBytes, ContentLength, ETag
 * and LastModified. Every failure path goes through DropTempFile, which honours KeepTempFile,
 * except HTTP errors and ignored Range requests, which delete the temporary file outright.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Http.Streams;
using Sydenor.Backend.Logging.UrlFormatter;
using SydenorLib.Logging;

namespace Sydenor.Backend.Http
{
    /// <summary>
    /// Downloads one URL (or one byte range of it) through <see cref="HttpRequestManager"/> into a temporary file,
    /// then moves it over the target file. A kept temporary file is resumed with a Range request; ETag and
    /// Last-Modified make the request conditional while the target file exists (304 → NotModified).
    /// </summary>
    public class DownloaderToFile
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly IStreamCopier streamCopier;
        /// <summary>
        /// Holds an absolute position in the URL's content, not a count from this download's start.
        /// It is written both by the attempt and by the copier's progress callback, so every access
        /// uses Interlocked, which also keeps 64-bit reads whole.
        /// </summary>
        private long downloadedBytes;

        public DownloaderToFile(string url, string filePath)
            : this(new Uri(url), filePath, StreamCopierFactory.CreateBasic())
        {
        }

        public DownloaderToFile(Uri url, string filePath, IStreamCopier copier)
        {
            RequestUri = url ?? throw new ArgumentNullException(nameof(url));
            // An empty path is rejected with the same ArgumentNullException as a null one.
            FilePath = !string.IsNullOrEmpty(filePath) ? filePath : throw new ArgumentNullException(nameof(filePath));
            streamCopier = copier ?? StreamCopierFactory.CreateBasic();
        }

        public Uri RequestUri { get; }

        public string FilePath { get; }

        /// <summary>
        /// The temporary file sits beside the target, so Finish only renames within one folder.
        /// </summary>
        public string TmpFilePath => FilePath + ".tmp";

        public string ETag { get; set; }

        public DateTimeOffset? LastModified { get; set; }

        public DownloaderRetryPolicy RetryPolicy { get; set; }

        public TimeSpan RequestTimeout { get; set; } = Downloader.DefaultRequestTimeout;

        /// <summary>Keep the temporary file after a failed or cancelled download, so that the next one resumes it.</summary>
        public bool KeepTempFile { get; set; }

        /// <summary>The position in the URL's content where this download ends (its start plus the response length).</summary>
        public long ContentLength { get; private set; }

        /// <summary>The position in the URL's content reached so far.</summary>
        public long DownloadedBytes => Interlocked.Read(ref downloadedBytes);

        /// <summary>Forgets ETag and Last-Modified when the target file is gone, so that it is downloaded again.</summary>
        public void CheckFile()
        {
            if (!File.Exists(FilePath))
            {
                ETag = null;
                LastModified = null;
            }
        }

        public Task<DownloaderResult> DownloadAsync(QueueId queueId)
        {
            return DownloadAsync(queueId, CancellationToken.None);
        }

        public Task<DownloaderResult> DownloadAsync(QueueId queueId, CancellationToken ct)
        {
            // A start of 0 and a negative length ask for the whole content.
            return DownloadAsync(queueId, 0, -1, ct);
        }

        /// <summary>Downloads <paramref name="length"/> bytes from <paramref name="from"/> (to the end when negative).</summary>
        public async Task<DownloaderResult> DownloadAsync(QueueId queueId, long from, long length, CancellationToken ct)
        {
            if (RetryPolicy == null)
            {
                return await DownloadOnceAsync(queueId, from, length, ct).ConfigureAwait(false);
            }

            // Each retry calls DownloadOnceAsync again, which measures the temporary file afresh
            // and can resume what a failed attempt kept.
            return await RetryPolicy.SendRequest((attempt, token) => DownloadOnceAsync(queueId, from, length, token), ct)
                .ConfigureAwait(false);
        }

        private async Task<DownloaderResult> DownloadOnceAsync(QueueId queueId, long from, long length, CancellationToken ct)
        {
            // Resume offset: the temporary file's length is used only when KeepTempFile is set.
            // Example: from 1000, length 500, with 200 bytes kept gives a start of 1200.
            long kept = KeepTempFile && File.Exists(TmpFilePath) ? new FileInfo(TmpFilePath).Length : 0;
            // A kept file longer than the requested range cannot be this range's data, so the
            // download starts over.
            if (length >= 0 && kept > length)
            {
                kept = 0;
            }

            if (kept == 0)
            {
                // With nothing to resume, any leftover temporary file is deleted, so the early
                // Finish below cannot move a stale file over the target.
                DeleteTempFile();
            }

            long start = from + kept;
            Interlocked.Exchange(ref downloadedBytes, start);
            ContentLength = 0;
            // Nothing is left to fetch when the range is empty or the kept file already holds all
            // of it. Example: length 500 with 500 bytes kept calls Finish(from + 500) without
            // sending a request.
            if (length == 0 || (length > 0 && kept == length))
            {
                return Finish(from + length);
            }

            HttpResponseMessage response = null;
            try
            {
                // The Range end is inclusive: from 1000 and length 500 give bytes 1200-1499 when
                // 200 are kept. A whole download with nothing kept sends no Range at all.
                using (var request = CreateRequest(start, length > 0 ? from + length - 1 : (long?)null))
                {
                    // ResponseHeadersRead lets the body stream into the file instead of being
                    // buffered in memory first.
                    var operation = new HttpRequestOperation(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    response = await IoC.Get<HttpRequestManager>().AddOperation(operation, queueId).ConfigureAwait(false);
                }

                // A 304 can only answer the conditional headers that CreateRequest adds for a
                // whole download of an existing target, so the target file is left as it is.
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    return DownloaderResult.CreateNotModified();
                }

                // This applies only to a fixed-length part with nothing kept; a 416 after a resume
                // falls through to the HTTP error below. Here DownloadedBytes already equals from,
                // matching the ContentLength set next.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && length > 0 && kept == 0)
                {
                    // a part that starts at the end of the content: nothing more to download
                    ContentLength = from;
                    return DownloaderResult.CreateDownloaded();
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Unlike network failures, an HTTP error deletes the temporary file even when
                    // KeepTempFile is set, so the next attempt starts from scratch.
                    DeleteTempFile();
                    return DownloaderResult.CreateError(DownloaderResultStatus.HttpError, response.ReasonPhrase, response.StatusCode);
                }

                // A 200 answer to a Range request carries content from byte 0, and appending it
                // after the kept bytes would corrupt the file. A part starting at 0 has a start of
                // 0 and accepts a 200.
                if (start > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    DeleteTempFile();
                    return DownloaderResult.CreateError(DownloaderResultStatus.DownloadInvalidError, "Server ignored the Range request");
                }

                // Validators the response does not send keep their earlier values.
                ETag = response.Headers.ETag?.Tag ?? ETag;
                LastModified = response.Content.Headers.LastModified ?? LastModified;
                long? responseLength = response.Content.Headers.ContentLength;
                // Example: start 1200 and a Content-Length of 300 give an end of 1500. The value
                // -1 marks an unknown length until the copy is done.
                ContentLength = responseLength.HasValue ? start + responseLength.Value : -1;

                // GetFullPath gives a bare file name a folder, so the target's folder can be
                // created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                // Append continues after the kept bytes, while Create overwrites. FileShare.None
                // keeps other writers out while the copy runs.
                using (Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (var target = new FileStream(TmpFilePath, kept > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await streamCopier.CopyAsync(source, target, delta => Interlocked.Add(ref downloadedBytes, delta), ct)
                        .ConfigureAwait(false);
                }

                if (ContentLength < 0)
                {
                    // With no Content-Length, the position actually reached becomes the end.
                    ContentLength = DownloadedBytes;
                }

                // A body that stops short is a network error. Example: expecting 1500 and reaching
                // 1400 fails, and a kept temporary file then lets the next attempt resume from
                // 1400.
                if (DownloadedBytes != ContentLength)
                {
                    DropTempFile();
                    return DownloaderResult.CreateError(DownloaderResultStatus.NetworkIOError,
                        $"Content ended at {DownloadedBytes} of {ContentLength} bytes");
                }

                return Finish(ContentLength);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's token counts as Cancelled; any other
                // OperationCanceledException, such as a timeout, is caught below as a network
                // error.
                DropTempFile();
                return DownloaderResult.CreateCancelled();
            }
            catch (Exception e) when (e is HttpRequestException || e is TimeoutException || e is IOException || e is OperationCanceledException)
            {
                // Expected network failures are logged at Info without a stack trace, while any
                // other exception is logged at Warn with its exception and reported as IOError.
                Log.Info("Download {Url} failed: {Message}", UrlLogFormatter.Format(RequestUri), e.Message);
                DropTempFile();
                return DownloaderResult.CreateError(DownloaderResultStatus.NetworkIOError, e.Message);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Download {Url} failed: {Message}", UrlLogFormatter.Format(RequestUri), e.Message);
                DropTempFile();
                return DownloaderResult.CreateError(DownloaderResultStatus.IOError, e.Message);
            }
            finally
            {
                // The response is disposed on every path, including the early returns above.
                response?.Dispose();
            }
        }

        private HttpRequestMessage CreateRequest(long start, long? end)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, RequestUri);
            request.SetTimeout(RequestTimeout);
            // A Range request replaces the conditional headers, which are added only for a whole
            // download of an existing target file.
            if (start > 0 || end.HasValue)
            {
                request.Headers.Range = new RangeHeaderValue(start, end);
            }
            else if (File.Exists(FilePath))
            {
                // A stored ETag that does not parse as an entity tag is left out instead of
                // failing the request.
                if (!string.IsNullOrEmpty(ETag) && EntityTagHeaderValue.TryParse(ETag, out var etag))
                {
                    request.Headers.IfNoneMatch.Add(etag);
                }

                if (LastModified.HasValue)
                {
                    request.Headers.IfModifiedSince = LastModified;
                }
            }

            return request;
        }

        private DownloaderResult Finish(long contentLength)
        {
            try
            {
                // The temporary file can be absent, for example when an empty range is finished
                // without a request; then only the counters are set.
                if (File.Exists(TmpFilePath))
                {
                    // The overwrite flag replaces an existing target file.
                    File.Move(TmpFilePath, FilePath, true);
                }

                ContentLength = contentLength;
                Interlocked.Exchange(ref downloadedBytes, contentLength);
                return DownloaderResult.CreateDownloaded();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Downloaded file {FilePath} cannot be stored: {Message}", FilePath, e.Message);
                DropTempFile();
                return DownloaderResult.CreateError(DownloaderResultStatus.IOError, e.Message);
            }
        }

        private void DropTempFile()
        {
            // When KeepTempFile is set, failures leave the partial file for the next attempt to
            // resume.
            if (!KeepTempFile)
            {
                DeleteTempFile();
            }
        }

        private void DeleteTempFile()
        {
            try
            {
                // A delete that fails is only logged, so cleanup never hides the download's own
                // result.
                if (File.Exists(TmpFilePath))
                {
                    File.Delete(TmpFilePath);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Temp file {FilePath} cannot be deleted: {Message}", TmpFilePath, e.Message);
            }
        }
    }
}
