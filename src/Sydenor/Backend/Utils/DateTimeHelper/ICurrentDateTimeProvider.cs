/*
 * Gives the current time as a DateTime and as Unix milliseconds.
 */
using System;

namespace Sydenor.Backend.Utils.DateTimeHelper
{
    public interface ICurrentDateTimeProvider
    {
        DateTime GetNow();

        long UnixTimeMilliseconds();
    }
}
