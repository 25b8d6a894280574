/*
 * Gates retries with exponential backoff: after each allowed run the required wait doubles as 2 to
 * the power numTries seconds, capped at 2^max. A numTries of -1 means nothing has run yet, so the
 * first CheckRetry passes at once, and Reset returns to that state.
 */
using System;

namespace Sydenor.Backend.Utils
{
    public class ExpRetryCheck
    {
        private int start;
        private int max;
        private int numTries;
        private DateTime lastRun;


        public ExpRetryCheck(int start, int max, bool failed = false)
        {
            if (start < 0)
            {
                throw new ArgumentException("start");
            }

            if (start >= max)
            {
                throw new ArgumentException("start must be less than max");
            }

            this.start = start;
            this.max = max;

            this.Reset();

            if (failed)
            {
                // Treats construction as a run that just happened, so the first retry waits
                // 2^start seconds.
                this.SetJustRan();
            }
        }

        public int NumTries => this.numTries;

        public bool CheckRetry()
        {
            if (this.numTries >= 0)
            {
                // With start 2 and max 5, the first run sets numTries to 2, then the waits are 4,
                // 8 and 16 s, and 32 s from then on.
                var waitTime = TimeSpan.FromSeconds(1 << this.numTries);
                if (!this.CheckLastRun(waitTime))
                {
                    return false;
                }

                this.numTries = Math.Min(this.numTries + 1, this.max);
            }

            this.SetJustRan();
            return true;
        }

        public void Reset()
        {
            this.numTries = -1;
            this.lastRun = DateTime.MinValue;
        }

        public void SetJustRan()
        {
            this.lastRun = DateTimeUtils.Now;
            if (this.numTries < 0)
            {
                this.numTries = this.start;
            }
        }

        private bool CheckLastRun(TimeSpan delay)
        {
            // Compares against DateTimeUtils.Now, which is UTC.
            return this.lastRun + delay < DateTimeUtils.Now;
        }
    }
}
