/*
 * Reads and validates a local video's width, height, frame rate, bit rate and duration for project
 * submission, reporting a bad path as ProjectSubmitException.
 */
using Sydenor.Backend.Project.DataImport;
using Sydenor.Utils;
using Sydenor.Utils.GpsData;
using System;
using System.IO;

namespace Sydenor.Backend.Project.Model
{
    public class LocalProjectVideoFileData
    {
        public int VideoWidth { get; private set; }

        public int VideoHeight { get; private set; }

        public double VideoFrameRate { get; private set; }

        public long VideoBitRate { get; private set; }

        public TimeSpan VideoDuration { get; private set; }

        public void LoadVideoFileData(string videoFilePath)
        {
            // Null or empty names fail with InvalidVideoFilename; a missing file fails with
            // VideoFileNotFound.
            if (string.IsNullOrEmpty(videoFilePath))
            {
                throw new ProjectSubmitException($"Invalid video file name: {videoFilePath}", ProjectSubmitErrorCode.InvalidVideoFilename);
            }

            if (!File.Exists(videoFilePath))
            {
                throw new ProjectSubmitException($"Video file not found: {videoFilePath}", ProjectSubmitErrorCode.VideoFileNotFound);
            }

            // The loader is disposed when the method ends, even if the parameter check throws.
            using var videoMetadataLoader = new GpsMetadataLoader(videoFilePath);
            var videoMetadataReader = new MP4MetadataReader(videoFilePath);
            VideoImport.CheckVideoParameters(videoMetadataLoader, videoMetadataReader);

            // Properties are assigned only after validation passes, so after any exception they
            // keep their earlier values.
            VideoWidth = videoMetadataLoader.VideoWidth;
            VideoHeight = videoMetadataLoader.VideoHeight;
            VideoFrameRate = videoMetadataLoader.VideoFrameRate;
            VideoBitRate = videoMetadataLoader.VideoBitRate;
            VideoDuration = videoMetadataLoader.VideoDuration;
        }
    }
}
