/*
 * Validates a video file and extracts its embedded GPS and IMU data through GpsImport, always
 * requesting GPX with accuracy (format 2). The three entry points differ in which outputs they
 * request, whether the parameter check can be skipped, and how the GpsMetadataLoader is
 * constructed. Each returns the loader undisposed, leaving it to the caller. Parameter checking
 * reads MP4 metadata and runs CheckVideoParameters before any data is imported.
 */
using System;
using System.IO;
using Sydenor.Utils;
using Sydenor.Utils.GpsData;
using UnityEngine;

namespace Sydenor.Backend.Project.DataImport
{
    public static partial class VideoImport
    {
        private static readonly Vector2Int RequiredVideoAspectRatio = new Vector2Int(16, 9);
        private static readonly Vector2Int GoProSpecialVideoAspectRatio = new Vector2Int(169, 95);
        private const int MinimumVideoWidth = 2560;
        private const int MinimumVideoHeight = 1440;
        private const double MinimumVideoBitRateMbps = 20.0;
        private const double MinimumVideoFrameRate = 29.97;

        public static GpsMetadataLoader ImportVideoWithGpsAndImu(string videoPath, string gpxOutputPath, string acclOutputPath, string gyroOutputPath, bool checkVideoParameters = true)
        {
            CheckVideoPath(videoPath);

            var videoMetadataLoader = new GpsMetadataLoader(videoPath, true);
            if (checkVideoParameters)
            {
                var videoMetadataReader = new MP4MetadataReader(videoPath);
                CheckVideoParameters(videoMetadataLoader, videoMetadataReader);
            }

            // Duration is passed as total seconds, the unit ImportGps takes for videoDuration.
            GpsImport.ImportGps(
                videoMetadataLoader.LoadMetadata(),
                gpxOutputPath,
                2,
                acclOutputPath,
                gyroOutputPath,
                videoMetadataLoader.VideoDuration.TotalSeconds);
            return videoMetadataLoader;
        }

        public static GpsMetadataLoader ImportVideoWithGps(string videoPath, string gpxOutputPath, bool checkVideoParameters = true)
        {
            CheckVideoPath(videoPath);

            var videoMetadataLoader = new GpsMetadataLoader(videoPath, true);
            if (checkVideoParameters)
            {
                var videoMetadataReader = new MP4MetadataReader(videoPath);
                CheckVideoParameters(videoMetadataLoader, videoMetadataReader);
            }

            GpsImport.ImportGps(
                videoMetadataLoader.LoadMetadata(),
                gpxOutputPath,
                2,
                null,
                null,
                videoMetadataLoader.VideoDuration.TotalSeconds);
            return videoMetadataLoader;
        }

        /// <summary>
        /// GPX output is skipped by passing a null path, and the parameter check here cannot be
        /// turned off.
        /// </summary>
        public static GpsMetadataLoader ImportVideoWithoutGps(string videoPath, string acclOutputPath, string gyroOutputPath)
        {
            CheckVideoPath(videoPath);

            var videoMetadataLoader = new GpsMetadataLoader(videoPath);

            var videoMetadataReader = new MP4MetadataReader(videoPath);
            CheckVideoParameters(videoMetadataLoader, videoMetadataReader);

            GpsImport.ImportGps(
                videoMetadataLoader.LoadMetadata(),
                null,
                2,
                acclOutputPath,
                gyroOutputPath,
                videoMetadataLoader.VideoDuration.TotalSeconds);
            return videoMetadataLoader;
        }

        /// <summary>
        /// An empty string passes the null check but fails File.Exists, which gives
        /// FileNotFoundException.
        /// </summary>
        private static void CheckVideoPath(string videoPath)
        {
            if (videoPath == null)
            {
                throw new ArgumentNullException(nameof(videoPath));
            }
            if (!File.Exists(videoPath))
            {
                throw new FileNotFoundException($"Video file not found: {videoPath}", videoPath);
            }
        }

        private static bool CheckAspectRatio(int width, int height, Vector2Int aspect)
        {
            // Cross-multiplies instead of dividing so ratios compare exactly in integers. For
            // 2560x1440 against 16:9, 2560*9 = 23040 and 1440*16 = 23040, a match; 2560x1080 gives
            // 23040 against 17280, no match.
            return width * aspect.y == height * aspect.x;
        }
    }
}
