/*
 * Stores the per-user log-once hash set under a key built from the user id, so each user keeps a
 * separate set; RemoveAll deletes only that user's entry.
 */
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Logging
{
    public class LogOncePerUserDao : LogOnceBaseDao
    {
        private readonly string userId;

        public LogOncePerUserDao(string userId)
        {
            this.userId = userId;
        }

        protected override string GetKey()
        {
            return StorageManager.CreateUserKey(userId, "log", "userLogOnce");
        }

        public override void RemoveAll()
        {
            storage.Delete(GetKey());
        }
    }
}
