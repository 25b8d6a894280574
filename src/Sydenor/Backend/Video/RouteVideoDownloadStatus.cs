/*
 * Route video download states, including in-progress pausing and cancelling.
 */
namespace Sydenor.Backend.Video
{
    public enum RouteVideoDownloadStatus
    {
        None,
        Running,
        Pausing,
        Paused,
        Cancelling,
        Cancelled,
        Failed,
        Done
    }
}
