using System;
using Sydenor.Backend.Cache.Common;

namespace Sydenor.Backend.Cache
{
    public static class SydenorCacheFactory
    {
        /// <summary>
        /// Create type safety simple unordered cache. Is heavy, but is sutable for
        /// multiply 'read' and multiply 'write' operations.
        /// </summary>
        /// <returns>BasicSimpleTypedSydenorCache</returns>
        public static ISimpleTypedSydenorCache<T> CreateSimpleTypedCache<T>()
        {
            return new BasicSimpleTypedSydenorCache<T>();
        }
        
        /// <summary>
        /// Create Simple Cache for struct type value with interlocked.
        /// </summary>
        /// <returns>ISimpleOneItemSydenorCache</returns>
        /// <exception cref="NotImplementedException"></exception>
        public static ISimpleOneItemSydenorCache<T> CreateSimpleOneItemStructTypedCache<T>() where T : struct
        {
            // Only int has an interlocked implementation. Any other struct throws when the cache
            // is created, not at first use. The cast is valid only because T is int inside this
            // branch.
            if (typeof(T) == typeof(int))
            {
                return (ISimpleOneItemSydenorCache<T>) new IntInterlockedSimpleOneItemSydenorCache();
            }

            throw new NotImplementedException("ISimpleOneItemSydenorCache is not implemented for: " + typeof(T).Name);
        }
        
        /// <summary>
        /// Create Simple Cache for reference type value with interlocked.
        /// </summary>
        /// <returns>ISimpleOneItemSydenorCache</returns>
        public static ISimpleOneItemSydenorCache<T> CreateSimpleOneItemTypedCache<T>() where T : class
        {
            return new RefInterlockedSimpleOneItemSydenorCache<T>();
        }
    }
}
