/*
 * Supplies the current time from the machine clock in UTC, as a DateTime and as milliseconds since
 * the Unix epoch.
 */
using System;
using JetBrains.Annotations;

namespace Sydenor.Backend.Utils.DateTimeHelper
{
    /// <summary>The machine clock, in UTC.</summary>
    [UsedImplicitly]
    public class CurrentDateTimeProvider : ICurrentDateTimeProvider
    {
        public DateTime GetNow()
        {
            return DateTime.UtcNow;
        }

        public long UnixTimeMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
