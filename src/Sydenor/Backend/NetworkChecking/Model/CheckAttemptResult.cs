/*
 * Outcome of one check attempt and its round-trip time in milliseconds.
 */
namespace Sydenor.Backend.NetworkChecking.Model
{
    public class CheckAttemptResult
    {
        public CheckAttemptResultType Status { get; set; }

        public long RoundtripTime { get; set; }
    }
}
