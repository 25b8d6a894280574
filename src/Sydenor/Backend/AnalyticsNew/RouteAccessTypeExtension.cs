/*
 * Gives analytics the route access type as its enum member name, lowercased with invariant culture
 * rules.
 */
using Sydenor.Backend.Project.Remote.Model;

namespace Sydenor.Backend.AnalyticsNew
{
    public static class RouteAccessTypeExtension
    {
        public static string ToAnalyticsValue(this RouteAccessType accessType)
        {
            return accessType.ToString().ToLowerInvariant();
        }
    }
}
