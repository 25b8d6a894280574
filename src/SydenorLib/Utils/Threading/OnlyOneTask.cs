using System;
using System.Threading;
using System.Threading.Tasks;

namespace SydenorLib.Utils.Threading
{
    /// <summary>
    /// Runs one piece of work at a time: callers that come while it runs share the running task.
    /// </summary>
    public class OnlyOneTask<T>
    {
        private readonly Func<CancellationToken, Task<T>> work;
        private readonly object sync = new object();
        private Task<T> running;

        public OnlyOneTask(Func<CancellationToken, Task<T>> work)
        {
            this.work = work;
        }

        public OnlyOneTask(Func<Task<T>> work) : this(_ => work())
        {
        }

        public Task<T> GetOrInvokeAsync(CancellationToken ct = default)
        {
            lock (sync)
            {
                // a work that completed synchronously cleared `running` before it was assigned: check completion
                if (running != null && !running.IsCompleted)
                {
                    return running;
                }
                running = RunAsync(ct);
                return running;
            }
        }

        public Task<T> Get()
        {
            lock (sync)
            {
                return running != null && !running.IsCompleted ? running : null;
            }
        }

        public async Task AwaitIfRunningAsync()
        {
            Task<T> task = Get();
            if (task == null)
            {
                return;
            }
            try
            {
                await task;
            }
            catch (Exception)
            {
                // the caller of GetOrInvokeAsync sees the failure
            }
        }

        private async Task<T> RunAsync(CancellationToken ct)
        {
            try
            {
                return await work(ct);
            }
            finally
            {
                lock (sync)
                {
                    running = null;
                }
            }
        }
    }
}
