/*
 * Payload published by SydenorOAuthTokenService when the access token changes; a null AccessToken
 * means the token was cleared.
 */
namespace Sydenor.Backend.Auth.Messages
{
    public class ApiAccessTokenChangedMessage
    {
        public readonly string  FirebaseUid;
        public readonly string AccessToken;

        public ApiAccessTokenChangedMessage(string firebaseUid, string accessToken)
        {
            FirebaseUid = firebaseUid;
            AccessToken = accessToken;
        }
    }
}
