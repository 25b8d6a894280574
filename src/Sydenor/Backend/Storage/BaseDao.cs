/*
 * Base for data-access objects that read and write through an IStorageManager, using the one
 * passed in or, when that is null, the one registered in the IoC container.
 */
using NLog;
using SydenorLib.Logging;
using Caliburn.Micro;

namespace Sydenor.Backend.Storage
{
    public abstract class BaseDao
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        protected readonly IStorageManager storage;

        protected BaseDao(IStorageManager storage = null)
        {
            this.storage = storage ?? IoC.Get<IStorageManager>();
        }

        /// <summary>
        /// Passes when there is no data or its Id equals the expected id; on a mismatch it logs the
        /// key and hands it to MoveError before returning false.
        /// </summary>
        protected bool CheckId(BaseData data, int id, string key)
        {
            if (data == null || data.Id == id)
                
                return true;

            Log.Error("Wrong Id, key: {Key}", key);
            storage.MoveError(key);
            return false;
        }

        public abstract void RemoveAll();
    }
}
