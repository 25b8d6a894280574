/*
 * Persists the single VersionUpdateInfo as JSON under one fixed storage key built from "version"
 * and "updateInfo"; Load, Save and RemoveAll all use that key.
 */
using Sydenor.Backend.Storage;

// ReSharper disable StringLiteralTypo

namespace Sydenor.Backend.Updater
{
    public class VersionUpdateInfoDao : BaseDao
    {
        public VersionUpdateInfoDao(IStorageManager storageManager = null) : base(storageManager)
        {
        }

        public VersionUpdateInfo Load()
        {
            var key = GetCdnVersionDataKey();
            return storage.LoadJson<VersionUpdateInfo>(key);
        }

        public void Save(VersionUpdateInfo versionInfo)
        {
            // Null is refused, so a missing object is never written.
            if (versionInfo == null)
            {
                throw new System.ArgumentNullException(nameof(versionInfo));
            }

            var key = GetCdnVersionDataKey();
            storage.SaveJson(key, versionInfo);
        }

        public override void RemoveAll()
        {
            storage.Delete(GetCdnVersionDataKey());
        }

        private static string GetCdnVersionDataKey()
        {
            return StorageManager.CreateKey("version", "updateInfo");
        }
    }
}
