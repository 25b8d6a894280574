/*
 * Payload of a forced logout; InvalidClient is true when the client was rejected and false when
 * the grant was lost.
 */
namespace Sydenor.Backend.Api
{
    public class ApiForceLogoutMessage
    {
        public readonly string FirebaseUid;
        public readonly bool InvalidClient;

        public ApiForceLogoutMessage(string firebaseUid, bool invalidClient)
        {
            InvalidClient = invalidClient;
            FirebaseUid = firebaseUid;
        }
    }
}
