/*
 * Fluent helpers that add cache payload parameters to a metric scope and return that same scope,
 * keeping its concrete type for further chaining.
 */
using Sydenor.Backend.Cache.Model;
using Sydenor.Backend.Logging.Metrics;

namespace Sydenor.Backend.Cache
{
    public static class SydenorCacheExtensions
    {
        public static T WithSetup<T> (this T scope, SydenorCacheSetup setup) where T: IDurationLogScope
        {
            scope.AddPayloadParam("CacheName", setup.Name);
            return scope;
        }

        public static T WithItemRefreshed<T> (this T scope, bool itemRefreshed) where T: IDurationLogScope
        {
            scope.AddPayloadParam("Refresh", itemRefreshed);
            return scope;
        }
    }
}
