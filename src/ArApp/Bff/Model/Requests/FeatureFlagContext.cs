using System.Collections.Generic;

namespace ArApp.Bff.Model.Requests
{
    /// <summary>
    /// One evaluation context: its kind ("device", "environment", "user"), key and attributes.
    /// </summary>
    public class FeatureFlagContext
    {
        public string Kind { get; set; }

        public string Key { get; set; }

        public Dictionary<string, string> Attributes { get; set; }
    }
}
