/*
 * Value kinds of a feature flag; FeatureFlagBff starts with Bool.
 */
namespace ArApp.Bff.Model.Requests
{
    public enum FeatureFlagType
    {
        Bool,
        Int,
        Float,
        String,
        Json
    }
}
