using Caliburn.Micro;
using Sydenor.Backend.Utils.DateTimeHelper;
using System;

namespace Sydenor.Backend.Utils
{
    /// <summary>
    /// Allows a retry at most once per Interval, and only between Start and End. The current time
    /// comes from currentDateTimeProvider, and Activate requires UTC for start and end.
    /// </summary>
    public class ConstantRetryCheck
    {
        private readonly ICurrentDateTimeProvider currentDateTimeProvider;
        public TimeSpan? Interval { get; private set; }
        public DateTime Start { get; private set; } = DateTime.MinValue;
        public DateTime End { get; private set; } = DateTime.MaxValue;
        public bool Active { get; private set; }

        public ConstantRetryCheck(ICurrentDateTimeProvider currentDateTimeProvider)
            : this(null, null, null, currentDateTimeProvider)
        {
        }

        public ConstantRetryCheck(TimeSpan interval, ICurrentDateTimeProvider currentDateTimeProvider)
            : this(interval, null, null, currentDateTimeProvider)
        {
        }

        public ConstantRetryCheck(TimeSpan interval, DateTime start, ICurrentDateTimeProvider currentDateTimeProvider)
            : this(interval, start, null, currentDateTimeProvider)
        {
        }

        public ConstantRetryCheck(TimeSpan? interval, DateTime? start, DateTime? end, ICurrentDateTimeProvider currentDateTimeProvider)
        {
            // Falls back to the IoC container when no provider is given.
            this.currentDateTimeProvider = currentDateTimeProvider ?? IoC.Get<ICurrentDateTimeProvider>();
            
            Active = false;
            // With no interval the check stays inactive until Activate is called with one.
            if (interval != null)
            {
                Activate(interval, start, end);
            }
        }

        private DateTime nextRun;
        public bool CheckRetry()
        {
            // Check if we are active
            if (!Active)
            {
                return false;
            }

            // Check if theres an interval
            if (Interval == null)
            {
                return false;
            }

            // Check that we are being asked after the start
            if (Start > currentDateTimeProvider.GetNow())
            {
                return false;
            }

            // Check if we are deactivated like normal
            if (End < currentDateTimeProvider.GetNow())
            {
                // Once past End the check switches itself off and stays off until Activate is
                // called again.
                Active = false;
                return false;
            }

            // Check that the next run has happened
            if (nextRun != DateTime.MinValue && nextRun > currentDateTimeProvider.GetNow())
            {
                return false;
            }

            // Mark next execution time
            nextRun = currentDateTimeProvider.GetNow() + Interval.Value;

            return true;
        }

        /// <summary>
        /// Activates the retry check if it was deactivated or updates values
        /// </summary>
        /// <param name="interval">(optional) How long to wait between retries</param>
        /// <param name="start">(optional) The time to start checking for retries at</param>
        /// <param name="end">(optional) The time to stop checking retries at</param>
        public void Activate(TimeSpan? interval = null, DateTime? start = null, DateTime? end = null)
        {
            // A null argument keeps the previous Interval, so Activate() alone restarts with the
            // old interval.
            if (interval != null)
            {
                Interval = interval;
            }

            if (Interval is null)
            {
                Active = false;
                return;
            }

            // Only negative intervals are rejected. Zero allows a retry on every call.
            if (Interval.Value.TotalSeconds < 0)
            {
                throw new ArgumentException("interval must be greater then 2 seconds.");
            }

            if (start != null)
            {
                if (start.Value.Kind is not DateTimeKind.Utc)
                {
                    throw new ArgumentException("start is not in UTC format.");
                }
            }
            if (end != null)
            {
                if (end.Value.Kind is not DateTimeKind.Utc)
                {
                    throw new ArgumentException("end is not in UTC format.");
                }
            }

            if (start != null && end != null)
            {
                if (start >= end)
                {
                    throw new ArgumentException("start must be less than end");
                }
            }

            // A missing start means now and a missing end means never. Earlier start and end
            // values are not kept.
            this.Start = start ?? currentDateTimeProvider.GetNow();
            this.End = end ?? DateTime.MaxValue;

            // Resets the schedule so the first retry is allowed at Start.
            this.nextRun = Start;
            Active = true;
        }

        /// <summary>
        /// Stops the retry check, will be reset back when calling <see cref="Activate(TimeSpan?,DateTime?,DateTime?)"/> again
        /// </summary>
        public void Stop()
        {
            this.Active = false;
        }
    }
}
