/*
 * Kinds of change a CacheManipulation can ask a cache resolver to make.
 */
namespace Sydenor.Backend.Cache.Model
{
    public enum CacheManipulationType
    {
        AddOrUpdate,
        DeleteItem,
        DeleteAll,
        InvalidateItem,
        InvalidateAll,
        CleanUnused,
        CheckAndClearOverSize
    }
}
