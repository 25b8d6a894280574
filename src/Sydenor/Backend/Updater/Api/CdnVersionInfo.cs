/*
 * JSON shape of one platform's manifest entry: latest and minimal version strings, the installer
 * URL, and release notes keyed by language code, each a list of lines.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Updater.Api
{
    public class CdnVersionInfo
    {
        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; }

        [JsonPropertyName("minimal_version")]
        public string MinimalVersion { get; set; }

        [JsonPropertyName("install_url")]
        public string InstallUrl { get; set; }

        [JsonPropertyName("release_notes")]
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>
            ReleaseNotes { get; set; }
    }
}
