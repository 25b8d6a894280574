namespace Sydenor.Backend.Auth
{
    /// <summary>
    /// Secret and Id from Firebase for obtaining grant token 
    /// </summary>
    public interface IClientSecretContainer
    {
        /// <summary>
        /// Machine to machine client secret key for Firebase token grant.<br/>
        /// You should not use this method, they are here just for getting uuid from sydenor server. 
        /// </summary>
        string GetClientSecret();
        
        /// <summary>
        /// Machine to machine client ID for Firebase token grant.<br/>
        /// You should not use this method, they are here just for getting uuid from sydenor server. 
        /// </summary>
        string GetClientId();
    }
}
