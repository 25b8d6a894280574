/*
 * Platform checks for sign-in options: overall Facebook support counts only the native mobile
 * path, and Apple login is iOS only.
 */
using SydenorLib.Common;

namespace Sydenor.Backend.Auth.AuthProvider
{
    public static class AuthProviderFactory
    {
        public static bool IsNativeFacebookAuthSupported => Platform.IsMobile;
        public static bool IsBrowserFacebookAuthSupported => Platform.IsDesktop;
        public static bool IsFacebookAuthSupported => IsNativeFacebookAuthSupported;
        public static bool IsAppleLoginSupported => Platform.IsIos;
    }
}
