namespace Sydenor.Backend.Cache.Common
{
    // Nothing in the program reads or writes these caches yet; SydenorCacheFactory only creates them.

    public interface ISimpleTypedSydenorCache<T>
    {
    }

    public class BasicSimpleTypedSydenorCache<T> : ISimpleTypedSydenorCache<T>
    {
    }

    public interface ISimpleOneItemSydenorCache<T>
    {
    }

    public class IntInterlockedSimpleOneItemSydenorCache : ISimpleOneItemSydenorCache<int>
    {
    }

    /// <summary>
    /// The class constraint limits T to reference types. These types declare no members.
    /// </summary>
    public class RefInterlockedSimpleOneItemSydenorCache<T> : ISimpleOneItemSydenorCache<T> where T : class
    {
    }
}
