using System;
using System.Threading.Tasks;
using Sydenor.Backend.Logging.Metrics;

namespace Sydenor.Backend.Cache.Model
{
    public class CacheManipulation<K>
    {
        public CacheManipulation(CacheManipulationType type, IIntervalDurationLogScope scope, K id = default)
        {
            Type = type;
            Scope = scope;
            Id = id;
        }

        public CacheManipulationType Type { get; }

        public IIntervalDurationLogScope Scope { get; }

        /// <summary>The item's id, for the one-item manipulations.</summary>
        public K Id { get; }
    }

    public class AddOrUpdateCacheManipulation<K, T> : CacheManipulation<K>
    {
        public AddOrUpdateCacheManipulation(K id, T data, IIntervalDurationLogScope scope)
            : base(CacheManipulationType.AddOrUpdate, scope, id)
        {
            Data = data;
        }

        public AddOrUpdateCacheManipulation(K id, Func<T, Task<T>> updateFnc, IIntervalDurationLogScope scope)
            : base(CacheManipulationType.AddOrUpdate, scope, id)
        {
            UpdateFnc = updateFnc;
        }

        public T Data { get; }

        /// <summary>Makes the new value from the cached one (default when there is none); null when <see cref="Data"/> is the new value.</summary>
        public Func<T, Task<T>> UpdateFnc { get; }
    }
}
