/*
 * Reports asynchronously whether this device is allowed, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend.User.Subscription
{
    public interface IDeviceSubscriptionManager
    {
        Task<bool> GetDeviceAllowedAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
