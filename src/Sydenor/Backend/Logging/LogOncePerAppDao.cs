/*
 * Stores the app-wide log-once hash set under a fixed "log"/"appLogOnce" key; RemoveAll deletes
 * that entry.
 */
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Logging
{
    public class LogOncePerAppDao : LogOnceBaseDao
    {
        protected override string GetKey()
        {
            return StorageManager.CreateKey("log", "appLogOnce");
        }

        public override void RemoveAll()
        {
            storage.Delete(GetKey());
        }
    }
}
