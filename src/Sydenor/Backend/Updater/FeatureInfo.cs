namespace Sydenor.Backend.Updater
{
    /// <summary>
    /// Immutable once built, since all setters are private.
    /// </summary>
    public class FeatureInfo
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string ImageUrl { get; private set; }
        public string DeeplinkUrl { get; private set; }
        
        /// <summary>
        /// The second argument becomes Description despite its parameter spelling.
        /// </summary>
        public FeatureInfo(string name, string descrption, string imageUrl, string deeplinkUrl)
        {
            Name = name;
            Description = descrption;
            ImageUrl = imageUrl;
            DeeplinkUrl = deeplinkUrl;
        }
    }
}
