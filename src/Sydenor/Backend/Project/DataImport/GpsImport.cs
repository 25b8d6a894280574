/*
 * Turns a raw GPS metadata buffer into output files. The parser yields KLV data, and the points
 * builder turns it into GPS points, optionally filling accelerometer and gyroscope lists. Point
 * timing is then fixed against the video duration. The track is written as GPX text and each IMU
 * series as a CSV file, and any output whose path is null is skipped.
 */
using Sydenor.Backend.Utils.IO;
using Sydenor.Utils.GpsData;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Sydenor.Backend.Project.DataImport
{
    public static class GpsImport
    {
        /// <param name="videoDuration">Expected GPS data duration in seconds.</param>
        public static void ImportGps(byte[] gpsData, string gpxOutputPath, int gpxOutputFormat, string acclOutputPath, string gyroOutputPath, double videoDuration)
        {
            var gpsMetadataParser = new GpsMetadataParser();
            var klvData = gpsMetadataParser.ParseMetadata(gpsData);

            var pointsBuilder = new GpsPointsBuilder();
            // IMU lists exist only when their output path is given; otherwise null is passed to
            // the builder.
            var accelData = acclOutputPath != null ? new List<ImuPoint>() : null;
            var gyroData = gyroOutputPath != null ? new List<ImuPoint>() : null;
            var gpsPoints = pointsBuilder.BuildGpsPoints(klvData, accelData, gyroData, out var _, false);
            pointsBuilder.FixTiming(gpsPoints, videoDuration);
            // With no points, no GPX file is written at all. IMU files below are written even when
            // empty, leaving only the header line.
            if (gpxOutputPath != null && gpsPoints.Count > 0)
            {
                SaveGpsData(
                    gpsPoints,
                    gpxOutputFormat,
                    pointsBuilder.StartTime,
                    pointsBuilder.Name,
                    gpxOutputPath);
            }

            if (acclOutputPath != null)
            {
                SaveImuData(
                    accelData,
                    acclOutputPath);
            }

            if (gyroOutputPath != null)
            {
                SaveImuData(
                    gyroData,
                    gyroOutputPath
                );
            }
        }

        static void SaveGpsData(List<GpsPoint> data, int gpxOutputFormat, DateTime? startTime, string trackName, string outputPath)
        {
            string gpsOutputString;
            // 1 selects plain GPX and 2 selects GPX with accuracy. Any other value throws
            // ArgumentException before any output file is written, but it is never checked when
            // the GPX step is skipped.
            switch (gpxOutputFormat)
            {
                case 1:
                    gpsOutputString = GpsPointsToString.GenerateGPX(data, startTime, trackName);
                    break;

                case 2:
                    gpsOutputString = GpsPointsToString.GenerateGPXWithAccuracy(data, startTime, trackName);
                    break;

                default:
                    throw new ArgumentException($"Unsupported GPX output format {gpxOutputFormat}", nameof(gpxOutputFormat));
            }

            FilesystemUtils.EnsureDirsForFile(outputPath);
            File.WriteAllText(outputPath, gpsOutputString);
        }

        static void SaveImuData(List<ImuPoint> data, string outputPath)
        {
            // Invariant culture keeps '.' as the decimal separator, so numbers never clash with
            // the CSV commas. Timestamps are rounded to whole numbers, e.g. 1234.6 becomes "1235",
            // and axis values get nine decimals, e.g. 0.5 becomes "0.500000000".
            string FormatTime(double value)
            {
                return value.ToString("F0", CultureInfo.InvariantCulture);
            }
            string FormatImu(double value)
            {
                return value.ToString("F9", CultureInfo.InvariantCulture);
            }

            FilesystemUtils.EnsureDirsForFile(outputPath);
            
            using (var writer = new StreamWriter(outputPath))
            {
                writer.WriteLine($"Timestamp,X,Y,Z");
                foreach (var point in data)
                {
                    writer.WriteLine($"{FormatTime(point.Time)},{FormatImu(point.X)},{FormatImu(point.Y)},{FormatImu(point.Z)}");
                }
            }
        }
    }
}
