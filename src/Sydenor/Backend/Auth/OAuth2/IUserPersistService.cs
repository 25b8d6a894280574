using System.Threading.Tasks;

namespace Sydenor.Backend.Auth.OAuth2
{
    /// <summary>
    /// "Remember me": trades a token for a persistence token and back.
    /// </summary>
    public interface IUserPersistService
    {
        Task<string> GetPersistToken(OAuth2Token oAuth2Token);

        Task<OAuth2Token> GetRestoredUser(string persistToken);
    }
}
