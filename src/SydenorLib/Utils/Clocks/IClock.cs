using System;

namespace SydenorLib.Utils.Clocks
{
    public interface IClock
    {
        /// <summary>The time on a monotonic clock; only differences between readings mean anything.</summary>
        TimeSpan Now { get; }
    }
}
