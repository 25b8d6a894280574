/*
 * JSON shape of a file upload status, mapping "completed" and "uploadUrl" through System.Text.Json
 * attributes.
 */
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Project.Model
{
    public class ProjectFileUploadStatus
    {
        [JsonPropertyName("completed")]
        public bool Completeted { get; set; }
        [JsonPropertyName("uploadUrl")]
        public string UploadUrl { get; set; }
    }
}
