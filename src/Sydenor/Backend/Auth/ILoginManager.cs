using System.Threading.Tasks;
using Sydenor.Backend.User.Model;

namespace Sydenor.Backend.Auth
{
    /// <summary>
    /// Manages user login/logout
    /// </summary>
    public interface ILoginManager
    {
        /// <summary>
        /// In LoginManager this is true only while a profile is loaded and the token service holds
        /// a token; logout clears both.
        /// </summary>
        bool IsLogged { get; }
        
        /// <summary>
        /// If you have any logged user .
        /// </summary>
        string LoggedUserFirebaseUid { get; }

        /// <summary>
        /// Login user saved in <see cref="IAuthService"/> as last logged user.
        /// </summary>
        Task<IUserProfile> LoginLastLoggedUser();

        /// <summary>
        /// Login user by firebase uid (unique identifier from firebase in api responses).
        /// </summary>
        Task<IUserProfile> LoginUserByFirebaseUid(string firebaseUid);

        /// <summary>
        /// Login user with email / password
        /// </summary>
        Task<IUserProfile> LoginByPassword(string email, string password, bool rememberMe = true);

        /// <summary>
        /// Currently logged out 
        /// </summary>
        void Logout();
       
        /// <summary>
        /// Remove information about stored account informations for firebase uid
        /// </summary>
        void RemoveRememberMe(string firebaseUid);
    }
}
