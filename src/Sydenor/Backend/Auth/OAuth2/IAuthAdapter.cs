/*
 * Signs a user in with email and password, giving back an OAuth2 token.
 */
using System.Threading.Tasks;

namespace Sydenor.Backend.Auth.OAuth2
{
    public interface IAuthAdapter
    {
        Task<OAuth2Token> LoginByUserCredentialsAsync(string email, string password);
    }
}
