using Sydenor.Backend.Auth;

namespace Sydenor.Backend.Http.RequestManager
{
    /// <summary>An API call that needs the user's access token; <see cref="HttpRequestManager"/> hands it one.</summary>
    public interface IAuthApiGatewayOperation : IHttpApiOperation
    {
        /// <summary>
        /// The manager calls this before CreateOperation, and only when it has a token provider.
        /// </summary>
        void SetAuthToken(IOAuthTokenContainer token);

        void SetLangHeader(string lang);
    }
}
