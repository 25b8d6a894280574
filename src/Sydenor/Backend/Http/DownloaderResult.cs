/*
 * Immutable outcome of a download. It holds a status, plus an HTTP code and text for errors, and
 * is built only through the static factories because the constructor is private. Downloaded and
 * NotModified count as success, Cancelled alone counts as cancelled, and every other status counts
 * as an error.
 */
using System.Net;

namespace Sydenor.Backend.Http
{
    public class DownloaderResult
    {
        private DownloaderResult(DownloaderResultStatus status, HttpStatusCode? errorCode = null, string errorText = null)
        {
            Status = status;
            ErrorCode = errorCode;
            ErrorText = errorText;
        }

        public DownloaderResultStatus Status { get; }

        /// <summary>The HTTP status of a failed response, if there was one.</summary>
        public HttpStatusCode? ErrorCode { get; }

        public string ErrorText { get; }

        public bool IsCancelled => Status == DownloaderResultStatus.Cancelled;

        public bool IsSuccess => Status == DownloaderResultStatus.Downloaded || Status == DownloaderResultStatus.NotModified;

        public bool IsError => !IsSuccess && !IsCancelled;

        public static DownloaderResult CreateCancelled() => new DownloaderResult(DownloaderResultStatus.Cancelled);

        public static DownloaderResult CreateDownloaded() => new DownloaderResult(DownloaderResultStatus.Downloaded);

        public static DownloaderResult CreateNotModified() => new DownloaderResult(DownloaderResultStatus.NotModified);

        public static DownloaderResult CreateError(DownloaderResultStatus status, string text = null, HttpStatusCode? errorCode = null)
        {
            return new DownloaderResult(status, errorCode, text);
        }

        public override string ToString()
        {
            // Downloaded and Success share one value, so Status.ToString() could print either
            // name; nameof pins the text to "Downloaded".
            string name = Status == DownloaderResultStatus.Downloaded ? nameof(DownloaderResultStatus.Downloaded) : Status.ToString();
            // Example: CreateError(HttpError, "Not Found", HttpStatusCode.NotFound) prints
            // "HttpError (code: 404, Not Found)", while a result with neither code nor text prints
            // only its status name.
            return ErrorCode.HasValue || ErrorText != null
                ? $"{name} (code: {(int?)ErrorCode}, {ErrorText})"
                : name;
        }
    }
}
