using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Auth
{
    /// <summary>
    /// Client credentials of the app from the settings (<c>ClientId</c>, <c>ClientSecret</c>).
    /// </summary>
    public class AppConfigClientSecretContainer : IClientSecretContainer
    {
        /// <summary>
        /// Read from AppConfig on every call; nothing is cached here.
        /// </summary>
        public string GetClientSecret() => AppConfig.ClientSecret;

        public string GetClientId() => AppConfig.ClientId;
    }
}
