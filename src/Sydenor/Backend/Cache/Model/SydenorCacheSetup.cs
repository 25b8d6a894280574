using System;
using System.IO;
using System.Linq;
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Cache.Model
{
    /// <summary>
    /// Settings of one cache, filled by the cache builder. A zero time or size means no limit.
    /// </summary>
    public class SydenorCacheSetup
    {
        private const string CacheRootDir = "cache";

        public string Name { get; set; }
        public TimeSpan DefaultItemValidityTime { get; set; }
        public TimeSpan DefaultItemLifeTime { get; set; }
        public TimeSpan ForceRefreshTimeLimit { get; set; }
        public long TotalSize { get; set; }
        /// <summary>Owner of a per-user cache; null for a cache shared by all users.</summary>
        public string FirebaseUid { get; set; }
        public string[] ParentDirs { get; set; }
        public bool Persist { get; set; }
        public bool InvalidateDataOnStartUp { get; set; }
        public bool HasHeavyLoad { get; set; }

        /// <summary>The cache folder as a storage key (relative to the data folder): cache/[parents/]name, under the user's folder for a per-user cache.</summary>
        public string GetCachePathRelative()
        {
            object[] parts = new object[] { CacheRootDir }.Concat(ParentDirs ?? new string[0]).Concat(new object[] { Name }).ToArray();
            return string.IsNullOrEmpty(FirebaseUid) ? StorageManager.CreateKey(parts) : StorageManager.CreateUserKey(FirebaseUid, parts);
        }

        /// <summary>Creates the cache folder under baseDir if it is not there and returns its full path.</summary>
        public string CreateCachePathAbsolute(string baseDir)
        {
            string path = Path.GetFullPath(Path.Combine(baseDir, GetCachePathRelative()));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
