/*
 * Download states of the updater's installer file, with None as 0.
 */
namespace Sydenor.Backend.Updater
{
    public enum InstallerFileDownloadStatus
    {
        None,
        DownloadInProgress,
        Downloaded,
        Failed
    }
}
