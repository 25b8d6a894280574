/*
 * Runs one check against a service URI with a timeout and optional cancellation, and returns the
 * result of that attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.NetworkChecking.Model;

namespace Sydenor.Backend.NetworkChecking
{
    public interface IApiCheckingService
    {
        Task<CheckAttemptResult> CheckAsync(Uri serviceUri, TimeSpan timeout, CancellationToken token = default(CancellationToken));
    }
}
