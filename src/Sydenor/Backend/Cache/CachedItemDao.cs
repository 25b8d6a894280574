/*
 * Keeps cache values as JSON in a storage manager under one root path. Each public method takes a
 * cache key and hands its Key string to a private overload, which builds the full storage key
 * through GetKey. Exists instead matches the raw key against the sub-keys listed under the root.
 */
using System;
using System.Linq;
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Cache
{
    public class CachedItemDao<T> : BaseDao, ICachedItemDao<T>
    {
        private readonly string daoRootPath;

        public CachedItemDao (string daoRootPath, IStorageManager storage = null) : base (storage)
        {
            this.daoRootPath = daoRootPath;
        }

        public override void RemoveAll ()
        {
            // Deletes everything stored under the root path, not just known items.
            storage.DeleteAll (daoRootPath);
        }

        #region - SaveOrUpdate
        public void SaveOrUpdate (ISydenorCacheKey id, T value)
        {
            // A null id becomes a null key, which GetKey rejects with ArgumentNullException.
            SaveOrUpdate (id?.Key, value);
        }

        private void SaveOrUpdate (string id, T value)
        {
            storage.SaveJson (GetKey (id), value);
        }
        #endregion

        #region - Get
        public T Get (ISydenorCacheKey id)
        {
            return Get (id?.Key);
        }

        private T Get (string id)
        {
            return storage.LoadJson<T> (GetKey (id));
        }
        #endregion

        #region - Exist

        public bool Exists (ISydenorCacheKey id)
        {
            return Exists (id?.Key);
        }

        private bool Exists (string id)
        {
            string [] subKeys = storage.GetSubKeys (daoRootPath, true).ToArray();
            // Exact string match on the raw key; a null id returns false instead of throwing,
            // since GetKey is never called here.
            bool containsItem = subKeys.Any (i => i == id);
            return containsItem;
        }

        #endregion

        #region - Delete

        public void Delete(ISydenorCacheKey id)
        {
            Delete(id?.Key);
        }
        
        private void Delete(string id)
        {
            storage.Delete (GetKey (id));
        }

        #endregion

        /// <summary>
        /// Create key merging given id and daoRootPath 
        /// </summary>
        private string GetKey (string itemKey)
        {
            if (string.IsNullOrEmpty(itemKey))
            {
                // Empty keys throw too, so a value is never written to the root path itself.
                throw new ArgumentNullException("itemKey");
            }

            return StorageManager.CreateKey (daoRootPath, itemKey);
        }
    }
}
