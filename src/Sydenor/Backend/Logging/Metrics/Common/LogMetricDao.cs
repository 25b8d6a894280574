/*
 * Stores diagnostics settings as JSON under a single storage key built from "log" and
 * "diagnostics". Load returns a new default object when storage gives back null, and Save rejects
 * null.
 */
using System;
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class LogMetricDao : BaseDao, ILogMetricDao
    {
        public LogMetricDao(IStorageManager storage = null) : base(storage)
        {
        }

        private static string GetKey() =>
            StorageManager.CreateKey("log", "diagnostics");

        public override void RemoveAll()
        {
            storage.Delete(GetKey());
        }

        public DiagnosticInternalData Load()
        {
            // Callers always get a non-null object, even when nothing is stored.
            return storage.LoadJson<DiagnosticInternalData>(GetKey()) ?? new DiagnosticInternalData();
        }

        public void Save(DiagnosticInternalData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            storage.SaveJson(GetKey(), data);
        }
    }
}
