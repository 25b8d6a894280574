namespace ArApp.Bff.Model.Response
{
    public class FeatureFlagDetailContractData
    {
        public string Flag { get; set; }

        /// <summary>The flag value as a <see cref="System.Text.Json.JsonElement"/>.</summary>
        public object Value { get; set; }

        public bool InExperiment { get; set; }
    }
}
