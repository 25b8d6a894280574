namespace SydenorLib.Configurations
{
    /// <summary>
    /// What the running build is and where it keeps its data.
    /// </summary>
    public class BuildConfig : IBuildConfig
    {
        private static readonly BuildConfig Instance = new BuildConfig();

        private BuildConfig()
        {
        }

        public static BuildConfig GetInstance()
        {
            return Instance;
        }

        /// <summary>A development build (Unity's "Development Build"), which reads the debug settings.</summary>
        public bool IsDebug => UnityEngine.Debug.isDebugBuild;

        public bool IsEditor => SystemConfig.IsEditor;

        /// <summary>The revision part of the assembly version, which the build pipeline stamps.</summary>
        public int BuildNumber { get; } = System.Math.Max(0, typeof(BuildConfig).Assembly.GetName().Version?.Revision ?? 0);

        /// <summary>The per-user data folder of the application (settings, projects, videos).</summary>
        public string ApplicationDataPath => UnityEngine.Application.persistentDataPath;
    }
}
