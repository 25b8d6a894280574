/*
 * Builds the POST to "/tasks" that registers a validated video project remotely and returns the
 * task id the server assigns. The constructor gathers values from the validation report, the local
 * project, the cut range and the MP4 metadata into one JSON body, and sets a 30-second timeout and
 * a JSON accept header. The base operation sends the request. ParseResponseAsync then reads the
 * "taskId" field from the reply. The nested classes only shape the request and response JSON.
 */
using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Project.VideoEditing;
using Sydenor.Backend.Project.Model;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using Sydenor.Utils;

namespace Sydenor.Backend.Project {
    public class CreateProjectApiGatewayOperation : BaseUgcApiGatewayOperation<string> {
        private const string TasksUriPath = "/tasks";

        /// <summary>
        /// Reads .Value from each report check it uses, so the report must already hold the
        /// resolution, stability, precision, duration and fps results before this runs.
        /// </summary>
        public CreateProjectApiGatewayOperation(ProjectValidationReport report, LocalProjectData projectData, VideoCutData cutData, MP4MetadataReader mp4Loader, string version, CancellationToken cancellationToken = default)
            : base(HttpMethod.Post, TasksUriPath, cancellationToken: cancellationToken) {
            Timeout = TimeSpan.FromSeconds(30);
            AcceptJsonAsResponse = true;
            // The (int) casts truncate the resolution. VideoTime is the whole clip in seconds.
            // VideoTimeWithoutCuts is the kept frame span divided by fps: frames 300 to 1200 at 30
            // fps give 900 / 30 = 30 seconds. CutCount is the number of cut-out areas.
            // CtrlIOverride carries whether custom files were used.
            SetJsonBody(
                new CreateProjectApiGatewayOperationBody() {
                    VideoResolution = new VideoResolutionData() {
                        Width = (int)report.VideoResolution.Value.x,
                        Height = (int)report.VideoResolution.Value.y
                    },
                    Fov = new FieldOfView() {
                        Name = FovDataConverter.GetFovName(mp4Loader.GoProVFOV),
                        Value = FovDataConverter.GetFovValue(mp4Loader.GoProVFOV)
                    },
                    Stabilization = new StabilizationData() {
                        Technology = mp4Loader.Stabilization,
                        ScoreRating = (float)report.StabilityScore.Value,
                        ScoreData = (float)report.StabilityScoreRawData.Value
                    },
                    OverallGPSAccuracy = (float)report.AveragePointPrecision.Value,
                    VideoTime = (float)report.DurationCheck.Value.TotalSeconds,
                    VideoTimeWithoutCuts = (float)((cutData.EndFrame - cutData.StartFrame) / report.FpsCheck.Value),
                    CutCount = cutData.CutoutAreas.Count,
                    RouteName = projectData.Name,
                    Fps = (float)report.FpsCheck.Value,
                    DeviceName = mp4Loader.DeviceName,
                    CtrlIOverride = projectData.UsedCustomFiles,
                    RrcAppVersion = version
                });
        }

        /// <summary>
        /// Reads the whole body as a string and deserializes it with the ToObject extension. Only
        /// the taskId value is returned to the caller.
        /// </summary>
        protected override async Task<string> ParseResponseAsync(HttpResponseMessage response) {
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var respData = content.ToObject<CreateProjectApiGatewayOperationResponse>();
            return respData.TaskId;
        }

        /// <summary>
        /// Binds only "taskId". Any other fields in the reply are not mapped.
        /// </summary>
        private class CreateProjectApiGatewayOperationResponse {
            [JsonPropertyName("taskId")]
            public string TaskId;
        }

        /// <summary>
        /// JsonPropertyName fixes the lower-case key names the body is sent with, whatever the C#
        /// field names are.
        /// </summary>
        public class VideoResolutionData {
            [JsonPropertyName("width")]
            public int Width;
            [JsonPropertyName("height")]
            public int Height;
        }

        public class FieldOfView {
            [JsonPropertyName("name")]
            public string Name;
            [JsonPropertyName("value")]
            public float Value;
        }
        
        public class StabilizationData {
            [JsonPropertyName("technology")]
            public string Technology;
            [JsonPropertyName("scoreRating")]
            public float ScoreRating;
            [JsonPropertyName("scoreData")]
            public float ScoreData;
        }

        /// <summary>
        /// Forms the top-level request JSON. Each field's wire name comes from its JsonPropertyName
        /// attribute, and resolution, fov and stabilization are sent as nested objects.
        /// </summary>
        private class CreateProjectApiGatewayOperationBody {
            [JsonPropertyName("routeName")]
            public string RouteName;
            [JsonPropertyName("videoTime")]
            public float VideoTime;
            [JsonPropertyName("videoTimeWithoutCuts")]
            public float VideoTimeWithoutCuts;
            [JsonPropertyName("videoResolution")]
            public VideoResolutionData VideoResolution;
            [JsonPropertyName("fov")]
            public FieldOfView Fov;
            [JsonPropertyName("fps")]
            public float Fps;
            [JsonPropertyName("stabilizationData")]
            public StabilizationData Stabilization;
            [JsonPropertyName("deviceName")]
            public string DeviceName;
            [JsonPropertyName("cutCount")]
            public int CutCount;
            [JsonPropertyName("overallGPSAccuracy")]
            public float OverallGPSAccuracy;
            [JsonPropertyName("ctrlIOverride")]
            public bool CtrlIOverride;
            [JsonPropertyName("rrcAppVersion")]
            public string RrcAppVersion;
        }
    }
}
