/*
 * Gates a periodic action so that it runs only when due and never overlaps itself. Callers poll
 * RunIfScheduled. TryStart checks the due time and claims the running flag under a lock, and the
 * action then runs outside the lock. Finish always releases the flag from a finally block and sets
 * the next due time from the action's result. ScheduleNextRun and ScheduleNotRun may be called at
 * any time, and if they arrive during a run they override what that run reports.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SydenorLib.Utils.Clocks;

namespace Sydenor.Backend.Utils
{
    /// <summary>
    /// Decides when a periodic action is due, on the monotonic clock. A new policy is due at once; after each run
    /// the action's result sets the next run (its custom delay, or the policy interval), unless the schedule was
    /// changed during the run.
    /// </summary>
    public abstract class SchedulePolicy
    {
        private readonly TimeSpan interval;
        private readonly object sync = new object();
        /// <summary>
        /// Due time on the Clock.Now timeline; null means no run until someone reschedules.
        /// </summary>
        private TimeSpan? nextRun = TimeSpan.Zero;
        private bool running;
        /// <summary>
        /// Set when the schedule changes while running is true, so Finish keeps that change instead
        /// of applying the run's result.
        /// </summary>
        private bool rescheduledWhileRunning;

        protected SchedulePolicy(int intervalSeconds)
        {
            interval = TimeSpan.FromSeconds(intervalSeconds);
        }

        /// <summary>Next run after <paramref name="seconds"/>; a negative value means at the next check.</summary>
        public void ScheduleNextRun(int seconds)
        {
            lock (sync)
            {
                // Example: at Clock.Now = 100 s, seconds = 30 gives a due time of 130 s, while
                // seconds = -5 gives zero, which any later check passes.
                nextRun = seconds < 0 ? TimeSpan.Zero : Clock.Now + TimeSpan.FromSeconds(seconds);
                rescheduledWhileRunning = running;
            }
        }

        /// <summary>No run until <see cref="ScheduleNextRun"/> is called.</summary>
        public void ScheduleNotRun()
        {
            lock (sync)
            {
                nextRun = null;
                rescheduledWhileRunning = running;
            }
        }

        protected bool TryStart()
        {
            lock (sync)
            {
                // The running check stops a second caller, for example on another thread, from
                // starting the action while a run is in progress.
                if (running || !nextRun.HasValue || Clock.Now < nextRun.Value)
                {
                    return false;
                }

                running = true;
                return true;
            }
        }

        protected void Finish(ScheduledActionResult result)
        {
            lock (sync)
            {
                running = false;
                if (rescheduledWhileRunning)
                {
                    // ScheduleNextRun/ScheduleNotRun during the run wins over the run's own result
                    rescheduledWhileRunning = false;
                    return;
                }

                // Example: a run that finishes at 500 s with NextRunSeconds = 10 is next due at
                // 510 s. A null result, as left when the action throws, or a null NextRunSeconds
                // uses the interval instead.
                nextRun = Clock.Now + (result?.NextRunSeconds.HasValue == true ? TimeSpan.FromSeconds(result.NextRunSeconds.Value) : interval);
            }
        }
    }

    public class SchedulePolicyAsync : SchedulePolicy
    {
        private readonly Func<CancellationToken, Task<ScheduledActionResult>> action;

        public SchedulePolicyAsync(int intervalSeconds, Func<CancellationToken, Task<ScheduledActionResult>> action) : base(intervalSeconds)
        {
            this.action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public async Task RunIfScheduled(CancellationToken ct)
        {
            if (!TryStart())
            {
                return;
            }

            ScheduledActionResult result = null;
            try
            {
                // Because of ConfigureAwait(false), Finish may run on a thread-pool thread; it
                // touches shared state only under the lock.
                result = await action(ct).ConfigureAwait(false);
            }
            finally
            {
                // Runs even when the action throws or is cancelled, so running is cleared and the
                // exception still reaches the caller.
                Finish(result);
            }
        }
    }

    public class SchedulePolicySync : SchedulePolicy
    {
        private readonly Func<ScheduledActionResult> action;

        public SchedulePolicySync(int intervalSeconds, Func<ScheduledActionResult> action) : base(intervalSeconds)
        {
            this.action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public void RunIfScheduled()
        {
            if (!TryStart())
            {
                return;
            }

            ScheduledActionResult result = null;
            try
            {
                result = action();
            }
            finally
            {
                // Same guarantee as the async variant: the flag is released even if action throws.
                Finish(result);
            }
        }
    }

    public static class SchedulePolicyFactory
    {
        public static SchedulePolicyAsync ClockSchedulePolicyAsync(int intervalSeconds, Func<CancellationToken, Task<ScheduledActionResult>> action)
        {
            return new SchedulePolicyAsync(intervalSeconds, action);
        }

        public static SchedulePolicySync ClockSchedulePolicySync(int intervalSeconds, Func<ScheduledActionResult> action)
        {
            return new SchedulePolicySync(intervalSeconds, action);
        }
    }
}
