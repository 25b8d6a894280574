namespace ArApp.Bff.Model.Requests
{
    /// <summary>
    /// A flag key with the type of its value. Equal when the keys are equal.
    /// </summary>
    public class FeatureFlagBff
    {
        public string Flag { get; set; }

        public FeatureFlagType Type { get; set; } = FeatureFlagType.Bool;

        public override bool Equals(object obj)
        {
            return obj is FeatureFlagBff other && string.Equals(Flag, other.Flag);
        }

        public override int GetHashCode()
        {
            return Flag?.GetHashCode() ?? 0;
        }
    }
}
