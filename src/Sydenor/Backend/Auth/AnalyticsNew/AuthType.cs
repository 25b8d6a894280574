namespace Sydenor.Backend.Auth.AnalyticsNew
{
    /// <summary>
    /// How the user was signed in: <see cref="UserId"/> is the automatic login of the remembered user.
    /// </summary>
    public enum AuthType
    {
        UserId,
        EmailPass
    }

    public static class AuthTypeExtension
    {
        public static string ToAnalyticValue(this AuthType authType)
        {
            switch (authType)
            {
                case AuthType.UserId:
                    return "user_id";
                case AuthType.EmailPass:
                    return "email_password";
                default:
                    return authType.ToString().ToLowerInvariant();
            }
        }
    }
}
