/*
 * An awaitable manual-reset event. Each state is a TaskCompletionSource, and waiters await its
 * task. Set completes that task. CheckAndReset swaps in a fresh, uncompleted source, so later
 * WaitAsync calls wait again.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SydenorLib.Utils.Threading
{
    public class AsyncManualResetEvent
    {
        /// <summary>
        /// Continuations run asynchronously, so waiters do not resume inside the caller of Set.
        /// </summary>
        private volatile TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public AsyncManualResetEvent(bool initialState)
        {
            if (initialState)
            {
                completion.TrySetResult(true);
            }
        }

        public Task WaitAsync()
        {
            return completion.Task;
        }

        public void Set()
        {
            completion.TrySetResult(true);
        }

        /// <summary>Resets a set event; false when it was not set or another caller reset it first.</summary>
        public bool CheckAndReset()
        {
            TaskCompletionSource<bool> current = completion;
            if (!current.Task.IsCompleted)
            {
                return false;
            }
            TaskCompletionSource<bool> next = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The swap happens only if no other caller has replaced the source since it was read.
            // When two resets race, only one of them gets true.
            return Interlocked.CompareExchange(ref completion, next, current) == current;
        }
    }
}
