/*
 * Lets a caller start a task without awaiting it and still see how it ended. AwaitAsync awaits the
 * task and logs a cancellation at debug level. It logs any other exception as an error, tagged
 * with the given name and context, and passes that exception to onError. onFinished runs last in
 * every case.
 */
using System;
using System.Threading.Tasks;
using NLog;
using SydenorLib.Logging;

namespace SydenorLib.Utils.Threading
{
    /// <summary>
    /// Fire-and-forget for tasks: the task runs on, and its failure is logged instead of being lost; the returned task never fails.
    /// </summary>
    public static class AsyncCallExtension
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static Task AsyncCall(this Task task, string name)
        {
            return task.AsyncCall(null, null, name);
        }

        public static Task AsyncCall(this Task task, Action<Exception> onError = null, Action onFinished = null, string name = null, object context = null)
        {
            return AwaitAsync(task, onError, onFinished, name, context);
        }

        private static async Task AwaitAsync(Task task, Action<Exception> onError, Action onFinished, string name, object context)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged here, and onError is not called for it.
                Log.Debug("AsyncCall {Name} {Context} cancelled", name, context);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AsyncCall {Name} {Context} failed", name, context);
                onError?.Invoke(ex);
            }
            finally
            {
                // This runs after success, cancellation or failure alike, and after onError.
                onFinished?.Invoke();
            }
        }
    }
}
