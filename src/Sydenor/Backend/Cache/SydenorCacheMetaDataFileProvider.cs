/*
 * File-backed metadata provider; the parameterless form starts with an empty source and no items,
 * and saving writes the current Items through the base writer.
 */
using System.Collections.Generic;
using Sydenor.Backend.Cache.Provider;

namespace Sydenor.Backend.Cache
{
    public class SydenorCacheMetaDataFileProvider : BaseSydenorCacheMetaDataFileProvider
    {
        public SydenorCacheMetaDataFileProvider () : this (string.Empty, new List<ISydenorCacheItem> ()) { }

        public SydenorCacheMetaDataFileProvider (string source, List<ISydenorCacheItem> initItems) : base (source, initItems)
        {
        }

        protected override void SaveOrUpdateFile ()
        {
            SaveOrUpdateFileInternal (Items);
        }
    }
}
