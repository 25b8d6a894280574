/*
 * Visibility levels of a route: Private, Protected or Public.
 */
namespace Sydenor.Backend.Project.Remote.Model
{
    public enum RouteAccessType
    {
        Private,
        Protected,
        Public
    }
}
