/*
 * Keeps a cache keyed by SydenorCacheStringKey as the inner cache behind ISydenorCache<T>; the
 * constructor only stores it.
 */
using Sydenor.Backend.Cache.Common;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>String-id front of a <see cref="SydenorCacheStringKey"/> cache.</summary>
    public class BasicSydenorAppStringKeyCache<T> : ISydenorCache<T>
    {
        private readonly ISydenorCache<SydenorCacheStringKey, T> inner;

        public BasicSydenorAppStringKeyCache(ISydenorCache<SydenorCacheStringKey, T> inner)
        {
            this.inner = inner;
        }
    }
}
