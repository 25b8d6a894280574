/*
 * Carries the key of a flag to refresh; the manager ignores null or empty keys.
 */
namespace Sydenor.Backend.FeatureFlags.Messages
{
    public class FeatureFlagUpdateReceivedMessage
    {
        public string FlagKey { get; }

        public FeatureFlagUpdateReceivedMessage(string flagKey)
        {
            FlagKey = flagKey;
        }
    }
}
