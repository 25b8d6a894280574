/*
 * Holds the signed-in user's profile as plain settable strings, which UserProfileManager fills
 * from access-token claims; any field may be null.
 */
namespace Sydenor.Backend.User.Model
{
    public class UserProfile : IUserProfile
    {
        public string FirebaseUid { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CountryCode { get; set; }
        public string LanguageCode { get; set; }
    }
}
