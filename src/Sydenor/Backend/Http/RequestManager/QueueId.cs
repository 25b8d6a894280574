namespace Sydenor.Backend.Http.RequestManager
{
    /// <summary>The request queues of <see cref="HttpRequestManager"/>; each runs a limited number of requests at a time.</summary>
    public enum QueueId
    {
        /// <summary>
        /// Every value needs a size in HttpRequestManager.QueueSizes. Main and ServiceRequests run
        /// 4 at a time, Models and Videos 2, NetworkChecking 1.
        /// </summary>
        Main,
        ServiceRequests,
        Models,
        Videos,
        NetworkChecking
    }
}
