using System.Collections.Generic;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>Keeps the metadata records of a cache's items, matched by <see cref="ISydenorCacheItem.Key"/>.</summary>
    public interface ISydenorCacheMetaDataProvider
    {
        /// <summary>Reads the records kept in source and returns them.</summary>
        List<ISydenorCacheItem> Init(string source);

        bool AddOrUpdate(IEnumerable<ISydenorCacheItem> items);

        /// <returns>number of records deleted</returns>
        int Delete(IEnumerable<ISydenorCacheItem> items);

        /// <summary>Deletes the given records and invalidates all the others.</summary>
        bool DeleteItemsInvalidateOthers(IEnumerable<ISydenorCacheItem> items);

        bool InvalidateItems(IEnumerable<ISydenorCacheItem> items);
    }
}
