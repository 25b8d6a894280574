using System.Text.Json.Serialization;
using SydenorLib.AR;

namespace Sydenor.Backend.AR.Serialization
{
    /// <summary>
    /// DTO: 2D key point (light direction: x = height, y = azimuth, degrees)
    /// </summary>
    public class ARVector2KeyPointData : ARBaseKeyPointData
    {
        /// <summary>
        /// Both angles in degrees: X is height, Y is azimuth.
        /// </summary>
        [JsonPropertyName("value")]
        public Vector2Data Value { get; set; }
    }
}
