/*
 * Serializable record of a locally stored project. It holds the project's identity, its per-video
 * entries, upload states, timestamps, a crop rectangle and the cloud identifier, with each JSON
 * key set explicitly. One extension method looks up a video entry by its path.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Sydenor.Backend.Project.DataImport;
using Sydenor.Utils.GpsData;
using SydenorLib.Maths;
using Sydenor.Utils;
using UnityEngine;

namespace Sydenor.Backend.Project.Model;

public class LocalProjectData
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; }
    [JsonPropertyName("videoFiles")]
    public List<LocalProjectVideoData> VideoFiles { get; set; } = new();
    [JsonPropertyName("cutFileStatus")]
    public ProjectFileUploadStatus CutFileUploadStatus { get; set; }
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }
    [JsonPropertyName("crop")]
    public RectData CropData { get; set; } = new(new Rect(0, 0, 1, 1));
    /// <summary>
    /// Cloud ID - cloud's GUID of the project (it's the same as remote project's CloudId)
    /// </summary>
    [JsonPropertyName("cloudId")]
    public string CloudId { get; set; }
    [JsonPropertyName("uploadFinished")]
    public bool UploadFinished { get; set; }
    [JsonPropertyName("usedCustomFiles")]
    public bool UsedCustomFiles { get; set; }
}

public static class LocalProjectDataExtension
{
    public static LocalProjectVideoData GetVideoFile(this LocalProjectData data, string videoFilePath)
    {
        // string.Equals on two strings compares ordinally and case-sensitively, so the first entry
        // whose path matches exactly is returned. The result is null when nothing matches or when
        // VideoFiles is null.
        return data.VideoFiles?.Find(v => string.Equals(v.VideoFilePath, videoFilePath));
    }
}
