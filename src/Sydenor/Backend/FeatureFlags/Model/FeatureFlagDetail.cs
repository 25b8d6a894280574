/*
 * Cached flag value with its experiment marker; Value is settable so single-flag refreshes update
 * it in place.
 */
namespace Sydenor.Backend.FeatureFlags.Model
{
    public class FeatureFlagDetail
    {
        public object Value { get; set; }
        public bool InExperiment { get; }

        public FeatureFlagDetail(object value, bool inExperiment)
        {
            Value = value;
            InExperiment = inExperiment;
        }
    }
}
