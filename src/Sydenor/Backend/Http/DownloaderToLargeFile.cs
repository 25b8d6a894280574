/*
 * Downloads one URL to a local file in fixed-size pieces and then joins them. DownloadAsync wraps
 * DownloadInternalAsync in a duration metric. The internal loop creates one DownloaderToFile per
 * part. Each part writes to FilePath plus a numbered .part suffix and asks for up to PartSize
 * bytes from the running offset. When a part comes back shorter than PartSize the loop stops. On
 * success the parts are validated, concatenated into FilePath.temp and moved onto FilePath. Part
 * files left in the target directory let a later call with a nonzero start offset resume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using SydenorLib.Logging;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Http.Streams;
using Sydenor.Backend.Logging.Metrics;
using SydenorLib.Common;

namespace Sydenor.Backend.Http
{
    /// <summary>
    /// State lives in fields that DownloadInternalAsync resets at the start of each call, so
    /// overlapping calls on one instance would share the offset, part count and current part
    /// downloader.
    /// </summary>
    public class DownloaderToLargeFile : IFileDownloader
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private readonly HttpRequestManager httpRequestManager;
        private readonly IMetricManager metricManager;
        private readonly IStreamCopier streamCopier;
        /// <summary>
        /// Absolute byte offset reached so far: set to the start offset, then advanced to each
        /// finished part's ContentLength.
        /// </summary>
        private long downloaded;
        /// <summary>
        /// Downloader for the part currently in progress; replaced on each loop pass and read by
        /// DownloadedBytes.
        /// </summary>
        private DownloaderToFile downloader;

        /// <summary>
        /// The default part size is 150000000 bytes. Throws on an empty URI or file path, a
        /// non-positive part size, or a path with no parent directory such as a bare file name,
        /// because part files are found by listing that directory.
        /// </summary>
        public DownloaderToLargeFile(string requestUri, string targetFilePath, IMetricManager metricManager, long partSize = 150000000)
        {
            this.metricManager = metricManager;
            // The request manager comes from the Caliburn.Micro IoC container, not from a
            // parameter; GetFileSizeAsync queues its HEAD request through it.
            httpRequestManager = IoC.Get<HttpRequestManager>();

            RequestUri = !string.IsNullOrEmpty(requestUri)
                ? new Uri(requestUri)
                : throw new ArgumentNullException(nameof(requestUri));
            PartSize = partSize > 0 ? partSize : throw new ArgumentException($"Argument: {partSize} is less or equal zero");
            FilePath = !string.IsNullOrEmpty(targetFilePath)
                ? targetFilePath
                : throw new ArgumentNullException(nameof(targetFilePath));
            TargetDirPath = Path.GetDirectoryName(FilePath);

            if (string.IsNullOrEmpty(TargetDirPath))
            {
                throw new ArgumentException($"Cannot get parent dir from {FilePath}");
            }

            // The validator starts with no rules, so ProcessSuccessDownloadAsync accepts every
            // join until functions are added through Validator.AddValidationFunc.
            Validator = new FileDownloaderValidator();
            streamCopier = StreamCopierFactory.CreateAdvanced();
        }

        /// <summary>
        /// HTTP request timeout.
        /// </summary>
        public TimeSpan RequestTimeout { get; set; } = Downloader.DefaultRequestTimeout;

        /// <summary>
        /// The URL for downloader.
        /// </summary>
        public Uri RequestUri { get; }

        /// <summary>
        ///  Download part size. If file size is bigger, file will be split into parts and downloaded by parts.
        /// </summary>
        private long PartSize { get; }

        /// <summary>
        ///  Keep temp file downloaded after unexpected stream end or network error.
        ///  File will be downloaded in next request using "Range" header if server supports it.
        /// </summary>
        public bool KeepTempFile { get; set; }

        /// <summary>
        /// A full path to the downloaded file.
        /// </summary>
        public string FilePath { get; }

        public FileDownloaderValidator Validator { get; }

        private string TargetDirPath { get; }

        /// <summary>
        /// Downloader temporary "in progress" file match the file name and is with ".temp" suffix.
        /// This file is gradually filled and finally moved to fileName file.
        /// </summary>
        private string TempFilePath => FilePath + ".temp";

        /// <summary>
        /// Size in bytes of what has already been downloaded from the URL.
        /// </summary>
        public long DownloadedBytes
        {
            get
            {
                // While a part is in flight its own counter is reported; before a part has any
                // bytes, or when no part downloader exists yet, the running offset is returned
                // instead.
                if (downloader != null && downloader.DownloadedBytes != 0)
                {
                    return downloader.DownloadedBytes;
                }

                return downloaded;
            }
        }

        /// <summary>
        /// Download policy for retrying web request in case of failure.
        /// </summary>
        public DownloaderRetryPolicy RetryPolicy { get; set; }

        /// <summary>
        /// Contains the ETag received by the downloader.
        /// </summary>
        public string ETag { get; private set; }

        /// <summary>
        /// Contains the Last-Modified value received by the downloader.
        /// </summary>
        public DateTimeOffset? LastModified { get; private set; }

        /// <summary>
        /// Contains count of all downloaded file parts
        /// </summary>
        public int PartsDownloaded { get; private set; }

        /// <summary>
        /// Downloads target file asynchronously.
        /// </summary>
        /// <returns>The task object representing the asynchronous operation with result type <see cref="DownloaderResult"/>.</returns>
        public async Task<DownloaderResult> DownloadAsync(QueueId queueId, long from, CancellationToken ct)
        {
            try
            {
                using (metricManager.CreateDurationMetricScope(
                    Log.ForInfoEvent().Message("File {File} downloaded with part size: {PartSize}", RequestUri.PathAndQuery, PartSize),
                    nameof(DownloadAsync)))
                {
                    var result = await DownloadInternalAsync(queueId, from, ct).ConfigureAwait(false);
                    return result;
                }
            }
            catch (Exception e)
            {
                // Any exception escaping the loop deletes all part files regardless of
                // KeepTempFile and is reported as DownloadInvalidError, so a later call cannot
                // resume from them.
                Log.Warn(e, "Internal downloader error: {Message}", e.Message);
                CleanUpTempParts();
                return DownloaderResult.CreateError(DownloaderResultStatus.DownloadInvalidError);
            }
        }

        public async Task<long> GetFileSizeAsync(QueueId queueId, CancellationToken ct)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Head, RequestUri))
                {
                    var operation = new HttpRequestOperation(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    using (var response = await httpRequestManager.AddOperation(operation, queueId).ConfigureAwait(false))
                    {
                        return Downloader.GetContentLengthHeaderValue(response);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Get file size failed: {Message}", e.Message);
                // Any failure returns 0, so callers cannot tell an empty file from an error by
                // this value alone.
                return 0;
            }
        }

        private async Task<DownloaderResult> DownloadInternalAsync(QueueId queueId, long from, CancellationToken ct)
        {
            // The offset and the part index are set up separately, so a nonzero from only lines up
            // when it equals the combined size of the part files already present.
            downloaded = from;
            PartsDownloaded = SetupDownloadedParts(from);

            long delta;
            DownloaderResult result;

            // Loops while each part comes back exactly PartSize long; a failed part leaves delta
            // at 0, and because PartSize is positive that ends the loop.
            do
            {
                // Each pass gets a fresh DownloaderToFile aimed at the next numbered part file and
                // sharing one stream copier; the ETag handed over is the one kept from an earlier
                // completed download, since ETag is only updated after the loop.
                downloader = new DownloaderToFile(RequestUri, CreateFile(PartsDownloaded), streamCopier)
                {
                    RetryPolicy = RetryPolicy,
                    RequestTimeout = RequestTimeout,
                    ETag = ETag,
                    KeepTempFile = KeepTempFile
                };
                delta = 0;
                result = await downloader.DownloadAsync(queueId, downloaded, PartSize, ct).ConfigureAwait(false);
                if (result.Status == DownloaderResultStatus.Downloaded)
                {
                    // A part that reports fewer bytes than its ContentLength counts as corrupt:
                    // its temp file is removed and the result becomes HttpError, which also ends
                    // the loop because delta stays 0.
                    if (downloader.DownloadedBytes > 0 && downloader.DownloadedBytes < downloader.ContentLength)
                    {
                        try
                        {
                            if (File.Exists(downloader.TmpFilePath))
                            {
                                File.Delete(downloader.TmpFilePath);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warn(e, "Downloader temp file clear has failed after corrupted segment download");
                        }

                        result = DownloaderResult.CreateError(DownloaderResultStatus.HttpError);
                    }
                    else
                    {
                        // ContentLength is used as the end offset of this part. Example with
                        // PartSize 150000000: starting at 0 and reporting 150000000 gives delta
                        // 150000000, so another part is requested; starting at 150000000 and
                        // reporting 220000000 gives 70000000 and the loop stops.
                        delta = downloader.ContentLength - downloaded;
                        downloaded = downloader.ContentLength;
                        PartsDownloaded++;
                    }
                }
            }
            while (delta == PartSize);

            // Join all downloaded parts for final result
            if (result.Status == DownloaderResultStatus.Downloaded)
            {
                ETag = downloader.ETag;
                LastModified = downloader.LastModified;
                result = await ProcessSuccessDownloadAsync();
            }

            // Should keep downloaded file part on unsuccessful download
            if (result.Status == DownloaderResultStatus.Downloaded || !KeepTempFile)
            {
                // Part files survive only when the download failed and KeepTempFile is set, so the
                // next call can resume with a nonzero from.
                CleanUpTempParts();
            }

            return result;
        }

        /// <summary>
        /// Returns the index for the next part: 0 for a fresh download, otherwise the number of
        /// part files already in the directory. Example: .part.0000 to .part.0002 on disk gives 3,
        /// so the next file is .part.0003.
        /// </summary>
        private int SetupDownloadedParts(long from)
        {
            if (from == 0)
            {
                return 0;
            }

            var partsFiles = GetPartsFiles();
            return partsFiles.Count;
        }

        private async Task<DownloaderResult> ProcessSuccessDownloadAsync()
        {
            DownloaderResult result;
            try
            {
                // Validation runs before any bytes are joined; a failing rule becomes an exception
                // so it takes the same cleanup path as an I/O error.
                if (!Validator.Validate(this))
                {
                    throw new InvalidOperationException("Downloader is not valid");
                }

                var partsFiles = GetPartsFiles();

                // CreateNew makes the join fail if a FilePath.temp already exists; the catch then
                // deletes it along with the parts.
                using (var targetFileStream = new FileStream(TempFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Write))
                {
                    // Parts are appended in sorted name order, which follows download order
                    // because indexes are zero-padded to four digits.
                    foreach (var part in partsFiles)
                    {
                        using (var partStream = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            await partStream.CopyToAsync(targetFileStream).ConfigureAwait(false);
                        }
                    }

                    await targetFileStream.FlushAsync().ConfigureAwait(false);
                }

                // File.Move throws if FilePath already exists, and the catch below then deletes
                // that existing target as well.
                File.Move(TempFilePath, FilePath);
                result = DownloaderResult.CreateDownloaded();
            }
            catch (Exception e)
            {
                // Every failure clears the target, the joined temp file and all parts, so nothing
                // partial remains and a retry starts from zero.
                DeleteTargetFile();
                DeleteTempTargetFile();
                CleanUpTempParts();
                result = DownloaderResult.CreateError(DownloaderResultStatus.IOError, e.Message);
            }

            return result;
        }

        private void DeleteTargetFile()
        {
            if (!File.Exists(FilePath))
            {
                return;
            }

            try
            {
                File.Delete(FilePath);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Target file: {FilePath} cannot be deleted, cause: {Message}", FilePath, e.Message);
            }
        }

        private void DeleteTempTargetFile()
        {
            if (!File.Exists(TempFilePath))
            {
                return;
            }

            try
            {
                File.Delete(TempFilePath);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Temporary target file: {TempFilePath} cannot be deleted, cause: {Message}", TempFilePath, e.Message);
            }
        }

        private void CleanUpTempParts()
        {
            var parts = GetPartsFiles();

            foreach (var part in parts)
            {
                try
                {
                    File.Delete(part);
                }
                catch (Exception e)
                {
                    Log.Warn(e, "Temp file: {FilePath} cannot be deleted, cause: {Messaage}", part, e.Message);
                }
            }
        }

        private List<string> GetPartsFiles()
        {
            // Matches every file in the target directory whose name is the target file name
            // followed by .part and anything after it.
            var files = Directory.GetFiles(TargetDirPath, Path.GetFileName(FilePath) + ".part*");
            return files.OrderBy(f => f).ToList();
        }

        private string CreateFile(int index)
        {
            // Produces names such as target.bin.part.0007.
            return $"{FilePath}.part.{index:0000}";
        }
    }
}
