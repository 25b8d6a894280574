/*
 * Serializable record of one video in a local project. It holds the video's path, hash, companion
 * GPS and gyro file names, duration, frame count, start time, and separate upload states for the
 * GPS data and the video.
 */
using System;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Project.Model;
    
public class LocalProjectVideoData
{
    // video file details
    [JsonPropertyName("videoFilePath")]
    public string VideoFilePath { get; set; }
    [JsonPropertyName("videoFileHash")]
    public string VideoFileHash { get; set; }
    [JsonPropertyName("gpsFileName")]
    public string GpsFileName { get; set; }
    [JsonPropertyName("gyroFileName")]
    public string GyroFileName { get; set; }
    [JsonPropertyName("videoDuration")]
    public double VideoDuration { get; set; }
    [JsonPropertyName("videoFrameCount")]
    public long VideoFrameCount { get; set; }
    [JsonPropertyName("videoStartTime")]
    public DateTimeOffset VideoStartTime { get; set; }
    /// <summary>
    /// The GPS file and the video file each carry their own upload state, so the two can differ at
    /// any moment.
    /// </summary>
    [JsonPropertyName("gpsStatus")]
    public ProjectFileUploadStatus GpsUploadStatus { get; set; }
    [JsonPropertyName("videoStatus")]
    public ProjectFileUploadStatus VideoUploadStatus { get; set; }
}
