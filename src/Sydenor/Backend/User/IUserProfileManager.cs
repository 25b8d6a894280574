/*
 * Returns the user profile synchronously, or asynchronously with cancellation. It also initialises
 * the profile with an attempt count that defaults to 1, and logs out.
 */
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.User.Model;

namespace Sydenor.Backend.User
{
    public interface IUserProfileManager
    {
        IUserProfile GetUser();

        Task<IUserProfile> GetUserAsync(CancellationToken ct = default(CancellationToken));

        Task<IUserProfile> InitAsync(int attempts = 1);

        void Logout();
    }
}
