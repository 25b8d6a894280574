/*
 * Rejects a video whose metadata falls short of the camera requirements, throwing
 * DataImportException with a separate error code for each failed check. The parameters are logged
 * first, so a rejected video's values end up in the log. Checks run in a fixed order (resolution,
 * aspect ratio, bit rate, frame rate), and only the first failure is reported.
 */
using NLog;
using Sydenor.Utils;
using Sydenor.Utils.GpsData;
using SydenorLib.Logging;

namespace Sydenor.Backend.Project.DataImport
{
    public static partial class VideoImport
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>Enforces the camera requirements: resolution, aspect ratio (16:9 or GoPro 2.7K 169:95), bit rate and frame rate.</summary>
        public static void CheckVideoParameters(GpsMetadataLoader videoMetadataLoader, MP4MetadataReader videoMetadataReader)
        {
            var width = videoMetadataLoader.VideoWidth;
            var height = videoMetadataLoader.VideoHeight;
            Log.Info($"Checking video {videoMetadataReader.FilePath}: device {videoMetadataReader.DeviceName}, FOV {videoMetadataReader.GoProVFOV}, " +
                     $"stabilization {videoMetadataReader.Stabilization}, {width}x{height}, {videoMetadataLoader.VideoBitRate} b/s, {videoMetadataLoader.VideoFrameRate:F3} fps");

            // Either dimension below its minimum fails, even if the other is large.
            if (width < MinimumVideoWidth || height < MinimumVideoHeight)
            {
                throw new DataImportException($"Video resolution {width}x{height} is lower than the required {MinimumVideoWidth}x{MinimumVideoHeight}.",
                    DataImportErrorCode.LowVideoResolution);
            }

            // The video passes if either ratio matches; the message names 16:9 only.
            if (!CheckAspectRatio(width, height, RequiredVideoAspectRatio) && !CheckAspectRatio(width, height, GoProSpecialVideoAspectRatio))
            {
                throw new DataImportException($"Video aspect ratio of {width}x{height} is not supported, 16:9 is required.",
                    DataImportErrorCode.UnsupportedVideoAspectRatio);
            }

            // Bits per second to megabits with a decimal factor: 8,000,000 b/s gives 8.0 Mbit/s.
            var bitRateMbps = videoMetadataLoader.VideoBitRate / 1000000.0;
            if (bitRateMbps < MinimumVideoBitRateMbps)
            {
                throw new DataImportException($"Video bit rate {bitRateMbps:F1} Mbit/s is lower than the required {MinimumVideoBitRateMbps} Mbit/s.",
                    DataImportErrorCode.LowVideoBitRate);
            }

            // Compared as read from the loader, with no rounding; the message shows two decimals.
            if (videoMetadataLoader.VideoFrameRate < MinimumVideoFrameRate)
            {
                throw new DataImportException($"Video frame rate {videoMetadataLoader.VideoFrameRate:F2} fps is lower than the required {MinimumVideoFrameRate} fps.",
                    DataImportErrorCode.LowVideoFrameRate);
            }
        }
    }
}
