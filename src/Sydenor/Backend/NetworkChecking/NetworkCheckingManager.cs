/*
 * Tracks connectivity as a status that moves between NotInitialized, NotReachable,
 * ReachableNotConnected and Connected, driven by each RefreshAsync call. The first refresh does a
 * single direct check. Later refreshes run a clock-scheduled local reachability probe and, while
 * the status reports the network as reachable, a clock-scheduled API probe. Reachability results
 * change the status at once. API results pass through a two-slot queue and must agree twice in a
 * row before they take effect, and the API schedule is shortened to a quick recheck while a change
 * is pending. Every real change goes through SetNetworkStatus, which publishes a
 * NetworkStatusChangedMessage and empties the queue.
 */
using Caliburn.Micro;
using Sydenor.Backend.NetworkChecking.Model;
using Sydenor.Backend.Refreshing;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Utils;
using SydenorLib.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Sydenor.Backend.NetworkChecking
{
    public class NetworkCheckingManager : EventAggregatorSubscriber, INetworkCheckingManager, IRefreshable
    {
        /// <summary>
        /// Number of consecutive API-derived statuses that must agree before the status switches to
        /// them.
        /// </summary>
        private const int ProcessingStatusesToChangeCount = 2;
        private const int DefaultNumberOfApiCheckingAttempts = 1;
        private const int DefaultApiCheckingInterval = 30; // sec
        private const int DefaultNetworkReachableCheckingInterval = 2; // sec

        /// <summary>
        /// Minimum CheckApiResult.SuccessRatio for an API sample to count as Connected.
        /// </summary>
        private const double ApiCheckingChangeStatusRatio = 75; // percents
        private const int DefaultApiCheckingTimeout = 2000; // millis
        /// <summary>
        /// Seconds until the next API check while a status change awaits confirmation, used instead
        /// of the regular interval.
        /// </summary>
        private const int DoubleCheckApiCheckingInterval = 2; // sec
        /// <summary>
        /// Starting delay in seconds after a failed API check, and also the factor the delay is
        /// multiplied by on each further failure.
        /// </summary>
        private const int BaseFailApiCheckingInterval = 2; // sec

        private readonly SchedulePolicyAsync apiCheckingSchedulePolicy;
        private readonly SchedulePolicySync networkReachAbilitySchedulePolicy;
        private readonly int numberOfApiCheckingAttempts;
        private readonly Uri serviceUri;
        private readonly TimeSpan apiCheckingTimeout;
        private readonly int apiCheckingInterval;
        private readonly IApiCheckingService apiCheckingService;

        /// <summary>
        /// Sliding window of the latest API-derived statuses, holding at most two entries; cleared
        /// whenever the status actually changes.
        /// </summary>
        private readonly Queue<NetworkCheckingStatus> processingStatuses;
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        private NetworkCheckingStatus status;
        /// <summary>
        /// Delay for the next failed API check; reset to the base value after any check that
        /// completes without throwing.
        /// </summary>
        private int apiCheckingFailInterval = BaseFailApiCheckingInterval;

        /// <summary>
        /// Detailed logging needs both debug logging enabled and the network-checking config flag.
        /// </summary>
        private static bool Debug => Log.IsDebugEnabled && AppConfig.DebugNetworkChecking;

        public NetworkCheckingManager() : base(null)
        {
            this.apiCheckingService = IoC.Get<IApiCheckingService>();
            this.status = new NetworkCheckingStatus(NetworkCheckingStatusType.NotInitialized);
            this.processingStatuses = new Queue<NetworkCheckingStatus>(ProcessingStatusesToChangeCount);

            this.apiCheckingTimeout = TimeSpan.FromMilliseconds(DefaultApiCheckingTimeout);
            this.numberOfApiCheckingAttempts = AppConfig.NumberOfApiCheckingAttempts(DefaultNumberOfApiCheckingAttempts);
            this.serviceUri = AppConfig.SydenorApiUrl;

            this.apiCheckingInterval = AppConfig.ApiCheckingInterval(DefaultApiCheckingInterval);
            var networkReachabilityCheckingInterval = AppConfig.NetworkReachabilityCheckingInterval(DefaultNetworkReachableCheckingInterval);

            // Neither callback runs on its own; each fires only when RunIfScheduled is called from
            // RefreshAsync and its interval has come due. The intervals come from config, with the
            // constants above as defaults.
            this.networkReachAbilitySchedulePolicy = SchedulePolicyFactory.ClockSchedulePolicySync(networkReachabilityCheckingInterval, NetworkReachabilityChecking);
            this.apiCheckingSchedulePolicy = SchedulePolicyFactory.ClockSchedulePolicyAsync(apiCheckingInterval, ApiChecking);
        }

        public NetworkCheckingStatus CurrentStatus => status;

        async Task IRefreshable.RefreshAsync()
        {
            // Until the first check has set a status, a refresh does only that check and skips
            // both schedules for this round.
            if (status.Status == NetworkCheckingStatusType.NotInitialized)
            {
                await this.FirstInitCheck();
                return;
            }

            networkReachAbilitySchedulePolicy.RunIfScheduled();
            // API checks run only while the current status reports the network as reachable.
            if (status.IsNetworkReachable)
            {
                await apiCheckingSchedulePolicy.RunIfScheduled(CancellationToken.None);
            }
        }

        private async Task FirstInitCheck()
        {
            NetworkCheckingStatus initCheckResult;
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                initCheckResult = new NetworkCheckingStatus(NetworkCheckingStatusType.NotReachable);
            }
            else
            {
                if (Debug)
                {
                    Log.Debug("Network is reachable, try to api checking of host: {Uri}", serviceUri);
                }

                try
                {
                    var checkResult = await this.apiCheckingService.CheckAsync(serviceUri, apiCheckingTimeout, CancellationToken.None);
                    // A null result, any non-success status, or an exception below all count as
                    // reachable but not connected. This single check sets the status directly,
                    // without the two-sample confirmation.
                    if (checkResult != null && checkResult.Status == CheckAttemptResultType.Success)
                    {
                        if (Debug)
                        {
                            Log.Debug("Api: {Uri} was reachable with  round trip time: {Time}ms", serviceUri, checkResult.RoundtripTime);
                        }

                        initCheckResult = new NetworkCheckingStatus(NetworkCheckingStatusType.Connected);
                    }
                    else
                    {
                        if (Debug)
                        {
                            Log.Debug("Api host: {Uri} was not reachable successfully. API checking returned result: {Time}", serviceUri, checkResult?.Status);
                        }
                        initCheckResult = new NetworkCheckingStatus(NetworkCheckingStatusType.ReachableNotConnected);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "First init check failed, cause: {Message}", ex.Message);
                    initCheckResult = new NetworkCheckingStatus(NetworkCheckingStatusType.ReachableNotConnected);
                }
            }

            SetNetworkStatus(initCheckResult);
        }

        /// <summary>
        /// True once an API sample differing from the current status has been queued and is waiting
        /// for a second matching sample.
        /// </summary>
        public bool IsStatusChangeInProgress =>
            processingStatuses.Count > 0 && !(processingStatuses.Last().Status == status.Status);

        internal void ProcessNetworkReachability(bool reachable)
        {
            var newStatus = new NetworkCheckingStatus(reachable ? NetworkCheckingStatusType.ReachableNotConnected : NetworkCheckingStatusType.NotReachable);
            if (status.Status == newStatus.Status)
            {
                return;
            }

            // Reachability can only lift the status out of NotReachable or a status ordered before
            // it. Any status ordered after NotReachable is kept, so reachability never overrides
            // what API checks decided.
            if (newStatus.Status == NetworkCheckingStatusType.ReachableNotConnected)
            {
                if (status.Status <= NetworkCheckingStatusType.NotReachable)
                {
                    SetNetworkStatus(newStatus);
                }
            }
            else if (newStatus.Status == NetworkCheckingStatusType.NotReachable)
            {
                // Losing reachability takes effect at once, with no confirmation.
                SetNetworkStatus(newStatus);
            }
        }

        internal void ProcessApiCheckingResult(CheckApiResult pr)
        {
            if (Debug)
            {
                Log.Debug("Api checking result: [Success: {NumberOfSuccesses}, Fail: {NumberOfFailures}, MinTime: {MinTime}ms, AvgTime: {AvgTime}ms, MaxTime: {MaxTime}ms]",
                    pr.NumberOfSuccesses,
                    pr.NumberOfFailures,
                    pr.MinTime,
                    pr.AvgTime,
                    pr.MaxTime);
            }

            var newStatus = CreateApiCheckingStatus(pr);
            // Drop the oldest sample first so the queue never exceeds two entries.
            if (processingStatuses.Count == ProcessingStatusesToChangeCount)
            {
                processingStatuses.Dequeue();
            }

            processingStatuses.Enqueue(newStatus);
            // Example with current status Connected: two ReachableNotConnected samples fill the
            // queue with equal entries, so the status switches and the queue is cleared. Samples
            // ReachableNotConnected then Connected change nothing. A further Connected pushes out
            // the first entry, leaving two matching Connected samples; one is dequeued, nothing is
            // published because the status is already Connected, and one entry stays queued.
            if (processingStatuses.Count == ProcessingStatusesToChangeCount && processingStatuses.All(p => p.Status == newStatus.Status))
            {
                var checkResult = processingStatuses.Dequeue();
                if (status.Status != checkResult.Status)
                {
                    SetNetworkStatus(checkResult);
                }
            }
        }


        private static NetworkCheckingStatus CreateApiCheckingStatus(CheckApiResult pr)
        {
            // Written as a negated comparison, so any ratio that does not reach the threshold
            // yields ReachableNotConnected.
            if (!(pr.SuccessRatio >= ApiCheckingChangeStatusRatio))
            {
                return new NetworkCheckingStatus(NetworkCheckingStatusType.ReachableNotConnected);
            }

            return new NetworkCheckingStatus(NetworkCheckingStatusType.Connected);
        }

        private ScheduledActionResult NetworkReachabilityChecking()
        {
            try
            {
                if (Debug)
                {
                    Log.Debug("Network reachability checking result: {Message}", Application.internetReachability);
                }
                // Any Unity reachability other than NotReachable, whether over carrier data or the
                // local network, counts as reachable.
                ProcessNetworkReachability(Application.internetReachability != NetworkReachability.NotReachable);
                return ScheduledActionResultFactory.Successful;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Network reachability checking error: {Message}", ex.Message);
                // The status is left unchanged when the probe throws; only the schedule policy
                // sees the failure.
                return ScheduledActionResultFactory.Failed;
            }
        }

        private async Task<ScheduledActionResult> ApiChecking(CancellationToken ct)
        {
            try
            {
                var result = await ApiCheckingJobAsync(ct);
                // A check that ran to the end resets the failure backoff, whatever result it
                // found.
                this.apiCheckingFailInterval = BaseFailApiCheckingInterval;
                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Api checking error: {Message}", ex.Message);
                // Backoff example with the default 30-second interval: successive failures
                // reschedule after 2, 4, 8, 16, then 30 seconds. The doubled 32 is capped at
                // apiCheckingInterval, and later failures stay at 30.
                var result = ScheduledActionResultFactory.FailedWithCustomSchedule(this.apiCheckingFailInterval);
                this.apiCheckingFailInterval = Math.Min((this.apiCheckingFailInterval * BaseFailApiCheckingInterval), this.apiCheckingInterval);
                return result;
            }
        }


        private async Task<ScheduledActionResult> ApiCheckingJobAsync(CancellationToken ct)
        {
            var replies = new List<CheckAttemptResult>();
            // Attempts run one after another, each with the same timeout and the scheduler's
            // cancellation token.
            for (var i = 0; i < numberOfApiCheckingAttempts; i++)
            {
                replies.Add(await this.apiCheckingService.CheckAsync(serviceUri, apiCheckingTimeout, ct));
            }

            // Every reply not marked Success counts as a failure. If the configured attempt count
            // is zero, Min throws on the empty list, and ApiChecking treats that as a failed
            // check.
            var pr = new CheckApiResult(
                replies.Count(r => r.Status == CheckAttemptResultType.Success),
                replies.Count(r => r.Status != CheckAttemptResultType.Success),
                replies.Min(r => r.RoundtripTime),
                replies.Max(r => r.RoundtripTime),
                (long)Math.Round(replies.Average(r => r.RoundtripTime))
            );
            ProcessApiCheckingResult(pr);
            // While a change awaits its second sample, the next API check is pulled forward to two
            // seconds instead of the regular interval.
            return IsStatusChangeInProgress
                ? ScheduledActionResultFactory.SuccessWithCustomSchedule(DoubleCheckApiCheckingInterval)
                : ScheduledActionResultFactory.Successful;
        }

        private void SetNetworkStatus(NetworkCheckingStatus newStatus)
        {
            // Repeated identical statuses are ignored, so subscribers hear only real transitions.
            if (this.status.Status != newStatus.Status)
            {
                this.status = newStatus;
                Log.Info("Network status changed: {Status}", this.status.Status);
                var message = new NetworkStatusChangedMessage(this.status);
                // Published on the UI thread through the event aggregator, so handlers may run
                // after this method has returned.
                messenger.BeginPublishOnUIThread(message);
                // Clearing the queue makes any confirmation start over from the new status, so
                // samples taken before the change cannot complete a later switch.
                processingStatuses.Clear();
            }
        }
    }
}
