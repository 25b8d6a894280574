/*
 * Classifies the running platform from Unity's Application.platform, read afresh on every property
 * access; desktop covers Windows and macOS players and editors, while mobile covers Android and
 * iOS players.
 */
using UnityEngine;

namespace SydenorLib.Common
{
    /// <summary>
    /// The platform the application runs on.
    /// </summary>
    public static class Platform
    {
        public static RuntimePlatform RuntimePlatform => Application.platform;

        public static bool IsWindows => RuntimePlatform is RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor;

        public static bool IsMac => RuntimePlatform is RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor;

        public static bool IsAndroid => RuntimePlatform == RuntimePlatform.Android;

        public static bool IsIos => RuntimePlatform == RuntimePlatform.IPhonePlayer;

        public static bool IsMobile => IsAndroid || IsIos;

        /// <summary>
        /// Linux and any other platform count as neither desktop nor mobile.
        /// </summary>
        public static bool IsDesktop => IsWindows || IsMac;
    }
}
