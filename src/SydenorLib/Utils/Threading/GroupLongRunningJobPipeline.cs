using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using SydenorLib.Logging;

namespace SydenorLib.Utils.Threading
{
    /// <summary>
    /// Runs a job, one at a time in the background, for data added in groups: the job runs once no data has been
    /// added for groupDelay, or at once when maxGroupSize additions are waiting. Each added data supersedes the
    /// earlier waiting one, so the job gets only the last data of a group (the data is meant to be a full snapshot).
    /// </summary>
    public class GroupLongRunningJobPipeline<T>
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly Func<T, Task> job;
        private readonly TimeSpan groupDelay;
        private readonly int maxGroupSize;
        private readonly CancellationToken ct;
        private readonly object sync = new object();
        private readonly Stopwatch sinceLastAdd = new Stopwatch();

        private T waitingData;
        private int waitingCount;
        private Task worker = Task.CompletedTask;
        private bool running;

        public GroupLongRunningJobPipeline(Func<T, Task> job, TimeSpan groupDelay, int maxGroupSize, CancellationToken ct)
        {
            this.job = job;
            this.groupDelay = groupDelay;
            this.maxGroupSize = maxGroupSize;
            this.ct = ct;
        }

        public void Add(T data)
        {
            lock (sync)
            {
                waitingData = data;
                waitingCount++;
                sinceLastAdd.Restart();
                if (!running)
                {
                    running = true;
                    worker = Task.Run(RunAsync);
                }
            }
        }

        /// <summary>Completes when all the data added so far has gone through the job.</summary>
        public Task WaitForDone()
        {
            lock (sync)
            {
                return worker;
            }
        }

        private async Task RunAsync()
        {
            while (true)
            {
                T data;
                TimeSpan wait;
                lock (sync)
                {
                    if (waitingCount == 0 || ct.IsCancellationRequested)
                    {
                        running = false;
                        return;
                    }

                    wait = waitingCount >= maxGroupSize ? TimeSpan.Zero : groupDelay - sinceLastAdd.Elapsed;
                    data = waitingData;
                    if (wait <= TimeSpan.Zero)
                    {
                        waitingData = default;
                        waitingCount = 0;
                    }
                }

                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, ct).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    await job(data).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Grouped job failed");
                }
            }
        }
    }
}
