namespace Sydenor.Backend.Utils
{
    /// <summary>What a scheduled action reports: success, and optionally when it wants to run next.</summary>
    public class ScheduledActionResult
    {
        public ScheduledActionResult(bool success, int? nextRunSeconds = null)
        {
            Success = success;
            NextRunSeconds = nextRunSeconds;
        }

        public bool Success { get; }

        /// <summary>Seconds until the next run; null means the policy's own interval.</summary>
        public int? NextRunSeconds { get; }
    }

    public static class ScheduledActionResultFactory
    {
        /// <summary>
        /// Shared instances; the class is immutable, so one instance can serve every caller.
        /// </summary>
        public static ScheduledActionResult Successful { get; } = new ScheduledActionResult(true);

        public static ScheduledActionResult Failed { get; } = new ScheduledActionResult(false);

        /// <summary>
        /// Seconds count from the end of the run; a negative value puts the next run in the past,
        /// so it is due at the next check.
        /// </summary>
        public static ScheduledActionResult SuccessWithCustomSchedule(int seconds) => new ScheduledActionResult(true, seconds);

        public static ScheduledActionResult FailedWithCustomSchedule(int seconds) => new ScheduledActionResult(false, seconds);
    }
}
