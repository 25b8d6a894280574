/*
 * Empty marker published once the flag manager is ready for reads.
 */
namespace Sydenor.Backend.FeatureFlags.Messages
{
    public class FeatureFlagManagerInitializedMessage
    {
    }
}
