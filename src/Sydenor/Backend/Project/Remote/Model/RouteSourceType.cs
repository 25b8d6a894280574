/*
 * Whether a route comes from the community or is official.
 */
namespace Sydenor.Backend.Project.Remote.Model
{
    public enum RouteSourceType
    {
        Community,
        Official
    }
}
