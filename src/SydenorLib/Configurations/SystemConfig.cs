namespace SydenorLib.Configurations
{
    /// <summary>
    /// The compile-time defines of the build.
    /// </summary>
    public static class SystemConfig
    {
#if UNITY_EDITOR
        public static bool IsEditor => true;
#else
        public static bool IsEditor => false;
#endif

#if DEBUG
        public static bool IsDebugBuildMacro => true;
#else
        public static bool IsDebugBuildMacro => false;
#endif

#if DEVELOPMENT_BUILD
        public static bool IsDevBuildMacro => true;
#else
        public static bool IsDevBuildMacro => false;
#endif
    }
}
