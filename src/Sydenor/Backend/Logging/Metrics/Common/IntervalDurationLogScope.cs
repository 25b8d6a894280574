/*
 * A duration scope that records named checkpoints as the time elapsed since the scope started.
 * When the scope finishes, each checkpoint is written as its own event property, in nanoseconds.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class IntervalDurationLogScope : DurationLogScope, IIntervalDurationLogScope
    {
        private readonly Dictionary<string, TimeSpan> intervals;

        public IntervalDurationLogScope(LogEventBuilder leb, string memberName = "") : base(leb, memberName)
        {
            intervals = new Dictionary<string, TimeSpan>();
        }

        public void AddInterval(string name)
        {
            TimeSpan timeSpan = FromStart();
            // TryAdd keeps the first time recorded for a name and ignores later calls with the
            // same name.
            intervals.TryAdd(name, timeSpan);
        }

        protected override void OnFinish()
        {
            // The base properties are added before the interval properties.
            base.OnFinish();

            foreach (KeyValuePair<string, TimeSpan> interval in intervals)
            {
                LogEventBuilder.Property(interval.Key, interval.Value.TotalNanoseconds());
            }
        }
    }
}
