/*
 * Persists a set of integer hashes as a JSON int array under the key each subclass returns from
 * GetKey, using the storage inherited from BaseDao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Logging
{
    public abstract class LogOnceBaseDao : BaseDao
    {
        protected abstract string GetKey();

        public HashSet<int> Load()
        {
            var array = storage.LoadJson<int[]>(GetKey());
            // A missing entry yields an empty set, so Load never returns null.
            return array != null ? new HashSet<int>(array) : new HashSet<int>();
        }

        public void Save(HashSet<int> set)
        {
            if (set == null) throw new ArgumentNullException(nameof(set));
            storage.SaveJson(GetKey(), set.ToArray());
        }
    }
}
