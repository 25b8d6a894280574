namespace Sydenor.Backend.Auth.OAuth2
{
    /// <summary>
    /// Holds the token of the signed-in user (set at login, cleared at logout).
    /// </summary>
    public interface IOAuthTokenService : IOAuthTokenProvider
    {
        void Init(OAuth2Token newToken, IUserRefreshService refreshService);

        void SetUserToken(OAuth2Token newToken);

        void Logout();
    }
}
