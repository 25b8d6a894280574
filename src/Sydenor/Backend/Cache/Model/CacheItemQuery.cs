/*
 * Describes one cache lookup: the item id, whether to force a refresh, and an optional logging
 * scope. The resolver marks that scope with whether the item was refreshed and with timed
 * intervals. The constructor is private, so queries come only from GetQuery or
 * ForceRefreshedGetQuery.
 */
using Sydenor.Backend.Logging.Metrics;

namespace Sydenor.Backend.Cache.Model
{
    public class CacheItemQuery<K>
    {
        private CacheItemQuery(K id, bool forceRefresh, IIntervalDurationLogScope scope)
        {
            Id = id;
            ForceRefresh = forceRefresh;
            Scope = scope;
        }

        public K Id { get; }

        /// <summary>Refresh the item even when it is still valid (see <see cref="SydenorCacheSetup.ForceRefreshTimeLimit"/>).</summary>
        public bool ForceRefresh { get; }

        public IIntervalDurationLogScope Scope { get; }

        public static CacheItemQuery<K> GetQuery(K id, IIntervalDurationLogScope scope)
        {
            return new CacheItemQuery<K>(id, false, scope);
        }

        public static CacheItemQuery<K> ForceRefreshedGetQuery(K id, IIntervalDurationLogScope scope)
        {
            return new CacheItemQuery<K>(id, true, scope);
        }
    }
}
