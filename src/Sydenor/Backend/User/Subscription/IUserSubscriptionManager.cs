using System.Threading.Tasks;
using Sydenor.Backend.User.Subscription.Model;

namespace Sydenor.Backend.User.Subscription
{
    public interface IUserSubscriptionManager
    {
        /// <summary>
        /// Synchronous read. Use the async method with forceFresh to fetch a new value from the
        /// server.
        /// </summary>
        UserSubscription UserSubscription { get; }

        /// <summary>
        /// Gets if the current user has subscription
        /// </summary>
        /// <param name="forceFresh"> Ignores in memory cached result and download the fresh one from the server if true</param>
        Task<UserSubscription> GetUserSubscriptionAsync(bool forceFresh = false);
    }
}
