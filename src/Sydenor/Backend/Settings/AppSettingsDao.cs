/*
 * Persists the whole settings object as JSON under one storage key, so Load, Save and RemoveAll
 * all act on that single entry and RemoveAll deletes nothing else.
 */
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Settings
{
    public class AppSettingsDao : BaseDao
    {
        private const string storageKey = "settings";

        public AppSettingsDao() : base(null)
        {
        }

        public AppSettingsData Load()
        {
            return storage.LoadJson<AppSettingsData>(storageKey, null);
        }

        public void Save(AppSettingsData settings)
        {
            storage.SaveJson(storageKey, settings, null);
        }

        public override void RemoveAll()
        {
            storage.Delete(storageKey);
        }
    }
}
