/*
 * Maps each FeatureFlag enum value to the descriptor the backend client uses, a key plus an
 * optional value type, and checks raw string keys against those descriptors.
 */
using System;
using ArApp.Bff.Model.Requests;

namespace Sydenor.Backend.FeatureFlags
{
    public static class FeatureFlagExtension
    {
        public static FeatureFlagBff ToFlag(this FeatureFlag flag)
        {
            switch (flag)
            {
                case FeatureFlag.SydenorUgcAccess:
                    return new FeatureFlagBff { Flag = "sydenorUgcAccess" };
                case FeatureFlag.SydenorUgcTester:
                    return new FeatureFlagBff { Flag = "sydenorUgcTester" };
                case FeatureFlag.SydenorUgcAdmin:
                    return new FeatureFlagBff { Flag = "sydenorUgcAdmin" };
                case FeatureFlag.SydenorUgcPowerUser:
                    return new FeatureFlagBff { Flag = "sydenorUgcPowerUser" };
                case FeatureFlag.SydenorUgcTutorialProject:
                    return new FeatureFlagBff { Flag = "sydenorUgcTutorialProject" };
                case FeatureFlag.DiagnosticsLevel:
                    // Only this case sets Type; the other cases keep the descriptor's default
                    // Type, which decides how the manager parses and fetches the value.
                    return new FeatureFlagBff { Flag = "sydenor-app-diagnostics-level", Type = FeatureFlagType.String };
                default:
                    // Enum values without a case map to the key "unknown" instead of throwing.
                    return new FeatureFlagBff { Flag = "unknown" };
            }
        }
        
        /// <summary>
        /// A null key gives false through the null-conditional; the comparison is case-sensitive,
        /// so "SydenorUgcAccess" does not match "sydenorUgcAccess".
        /// </summary>
        public static bool IsFeatureFlag(this string featureFlagKey, FeatureFlag flag)
        {
            return featureFlagKey?.Equals(flag.ToFlag().Flag, StringComparison.InvariantCulture) == true;
        }
    }
}
