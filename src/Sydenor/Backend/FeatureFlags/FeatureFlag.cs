namespace Sydenor.Backend.FeatureFlags
{
    /// <summary>
    /// Feature flags of the app; <see cref="FeatureFlagExtension.ToFlag"/> gives their BFF keys.
    /// </summary>
    public enum FeatureFlag
    {
        /// <summary>
        /// Never requested from the service, since LoadAllFlagsAsync skips it.
        /// </summary>
        Unknown,
        SydenorUgcAccess,
        SydenorUgcTester,
        SydenorUgcAdmin,
        SydenorUgcPowerUser,
        SydenorUgcTutorialProject,
        DiagnosticsLevel
    }
}
