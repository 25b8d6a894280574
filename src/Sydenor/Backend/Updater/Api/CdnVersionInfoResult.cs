/*
 * Top-level manifest holding one CdnVersionInfo per desktop platform, under the "windows" and
 * "macos" keys.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Updater.Api
{
    public class CdnVersionInfoResult
    {
        [JsonPropertyName("windows")]
        public CdnVersionInfo Windows { get; set; }

        [JsonPropertyName("macos")]
        public CdnVersionInfo Osx { get; set; }
    }
}
