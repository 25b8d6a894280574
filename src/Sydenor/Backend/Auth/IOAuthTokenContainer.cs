using System.Threading.Tasks;

namespace Sydenor.Backend.Auth
{
    /// <summary>
    /// Access to OAuth access token (either from Sydenor auth or from Firebase auth)
    /// </summary>
    public interface IOAuthTokenContainer
    {
        /// <summary>
        /// Gets <see cref="TokenData.AccessToken"/>
        /// </summary>
        Task<string> GetAccessTokenAsync();

        /// <summary>
        /// Sets further request for new <see cref="TokenData"/> from source for them.
        /// </summary>
        void InvalidateGrantToken();
    }
}
