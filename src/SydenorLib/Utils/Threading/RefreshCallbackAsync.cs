/*
 * Folds repeated refresh requests together: a call made while the callback runs only sets a flag,
 * and the running loop then makes one more pass for all such calls at once.
 */
using System;
using System.Threading.Tasks;

namespace SydenorLib.Utils.Threading
{
    /// <summary>
    /// Runs an async callback on Invoke; calls that come while it runs are folded into one more run.
    /// </summary>
    public class RefreshCallbackAsync
    {
        private readonly Func<Task> callback;
        private readonly object sync = new object();
        private bool running;
        private bool again;

        public RefreshCallbackAsync(Func<Task> callback)
        {
            this.callback = callback;
        }

        public void Invoke()
        {
            lock (sync)
            {
                if (running)
                {
                    again = true;
                    return;
                }
                running = true;
            }
            // The run is started without being awaited, so Invoke returns at once.
            RunAsync().AsyncCall();
        }

        private async Task RunAsync()
        {
            try
            {
                bool repeat = true;
                while (repeat)
                {
                    await callback();
                    // Reading again and clearing running in one lock means a later Invoke either
                    // sets again before this point or starts a fresh run after it.
                    lock (sync)
                    {
                        repeat = again;
                        again = false;
                        running = repeat;
                    }
                }
            }
            catch
            {
                lock (sync)
                {
                    // Reset so that a failed callback does not block every later Invoke.
                    running = false;
                }
                throw;
            }
        }
    }
}
