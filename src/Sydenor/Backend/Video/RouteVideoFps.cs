/*
 * Route video frame rates: 30 or 60 frames per second.
 */
namespace Sydenor.Backend.Video
{
    public enum RouteVideoFps
    {
        Fps30,
        Fps60
    }
}
