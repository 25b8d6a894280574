/*
 * Immutable summary of a series of check attempts: success and failure counts, and minimum,
 * maximum and average times, with total and ratios derived on read.
 */
namespace Sydenor.Backend.NetworkChecking.Model
{
    public class CheckApiResult
    {
        public CheckApiResult(int numberOfSuccesses, int numberOfFailures, long minTime, long maxTime, long avgTime)
        {
            NumberOfSuccesses = numberOfSuccesses;
            NumberOfFailures = numberOfFailures;
            MinTime = minTime;
            MaxTime = maxTime;
            AvgTime = avgTime;
        }

        public int NumberOfSuccesses { get; }
        public int NumberOfFailures { get; }
        public int TotalCount => NumberOfSuccesses + NumberOfFailures;
        public long MinTime { get; }
        public long MaxTime { get; }
        public long AvgTime { get; }

        /// <summary>
        /// Ratios are percentages: 3 successes and 1 failure give 75 and 25. With no attempts both
        /// are 0, which avoids dividing by zero.
        /// </summary>
        public double SuccessRatio => (TotalCount == 0) ? 0 : (double)this.NumberOfSuccesses / this.TotalCount * 100;
        public double FailureRatio => (TotalCount == 0) ? 0 : (double)this.NumberOfFailures / this.TotalCount * 100;
    }
}
