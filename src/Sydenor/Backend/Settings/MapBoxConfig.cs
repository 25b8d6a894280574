namespace Sydenor.Backend.Settings
{
    /// <summary>
    /// MapBox doesn't have any configuration file, so use here pure string
    /// </summary>
    public static class MapBoxConfiguration
    {
        /// <summary>
        /// The token is spliced into the JSON unescaped, so it must contain no quote or backslash
        /// to stay valid.
        /// </summary>
        public static readonly string Config = "{\"AccessToken\":\"" +
                                               "YOUR_MAPBOX_ACCESS_TOKEN" +
                                               "\",\"MemoryCacheSize\":0,\"FileCacheSize\":0,\"DefaultTimeout\":30,\"AutoRefreshCache\":false}";
    }
}
