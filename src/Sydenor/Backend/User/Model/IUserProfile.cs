/*
 * Read-only user profile data: Firebase id, email, names, and country and language codes.
 */
namespace Sydenor.Backend.User.Model
{
    public interface IUserProfile
    {
        string FirebaseUid { get; }
        string Email { get; }
        string Username { get; }
        string FirstName { get; }
        string LastName { get; }
        string CountryCode { get; }
        string LanguageCode { get; }
    }
}
