using System;
using System.Diagnostics;

namespace SydenorLib.Utils.Clocks
{
    /// <summary>
    /// A monotonic clock for measuring intervals; it does not jump when the wall clock is changed.
    /// </summary>
    public static class Clock
    {
        public static IClock ClockInstance { get; } = new StopwatchClock();

        public static TimeSpan Now => ClockInstance.Now;

        public static TimeSpan Since(TimeSpan timestamp)
        {
            return Now - timestamp;
        }

        public static double SecondsSince(this TimeSpan timestamp)
        {
            return Since(timestamp).TotalSeconds;
        }

        private sealed class StopwatchClock : IClock
        {
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public TimeSpan Now => stopwatch.Elapsed;
        }
    }
}
