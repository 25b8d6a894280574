/*
 * Carries a flag key with its old and new values as objects; the typed accessors return the type's
 * default when the stored value has another type, so a boxed int read through OldAsFloat gives 0.
 */
namespace Sydenor.Backend.FeatureFlags.Messages
{
    public class FeatureFlagChangedMessage
    {
        public string Flag { get; }
        public bool OldAsBool => OldValue is true;
        public bool NewAsBool => NewValue is true;

        public int OldAsInt => OldValue as int? ?? default;
        public int NewAsInt => NewValue as int? ?? default;

        public float OldAsFloat => OldValue as float? ?? default;
        public float NewAsFloat => NewValue as float? ?? default;

        /// <summary>
        /// Uses ToString, so non-string values still produce text, and null stays null.
        /// </summary>
        public string OldAsString => OldValue?.ToString();
        public string NewAsString => NewValue?.ToString();

        private object OldValue { get; }
        private object NewValue { get; }

        public FeatureFlagChangedMessage(string key, object oldValue, object newValue)
        {
            Flag = key;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
