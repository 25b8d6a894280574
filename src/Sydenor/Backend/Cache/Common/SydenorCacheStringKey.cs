/*
 * Cache key wrapping a plain string, which Key and ToString both return unchanged.
 */
namespace Sydenor.Backend.Cache.Common
{
    public class SydenorCacheStringKey : ISydenorCacheKey
    {
        public SydenorCacheStringKey(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public override string ToString()
        {
            return Key;
        }
    }
}
