/*
 * Sends login analytics: a success with its sign-in type and user profile, or a failure with a
 * reason.
 */
using System.Threading.Tasks;
using Sydenor.Backend.User.Model;

namespace Sydenor.Backend.Auth.AnalyticsNew
{
    public interface ILoginAnalyticsEventManager
    {
        Task SendLoginSucceededAsync(AuthType authType, IUserProfile userData);

        Task SendLoginFailedAsync(AuthType authType, string reason);
    }
}
