namespace Sydenor.Backend.Http
{
    /// <summary>
    /// DownloaderResult treats Downloaded and NotModified as success. Cancelled is neither success
    /// nor error.
    /// </summary>
    public enum DownloaderResultStatus
    {
        Downloaded,
        /// <summary>The same as <see cref="Downloaded"/>: callers use both names.</summary>
        Success = Downloaded,
        NotModified,
        Cancelled,
        HttpError,
        NetworkIOError,
        IOError,
        DownloadInvalidError
    }
}
