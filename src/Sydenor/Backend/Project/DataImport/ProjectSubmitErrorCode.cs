/*
 * Reasons a project submission fails, covering the video files, the GPX file and its GPS data.
 * Numbering starts at 1, so the default value 0 names no code.
 */
namespace Sydenor.Backend.Project.DataImport
{
    public enum ProjectSubmitErrorCode
    {
        Unknown = 1,
        NoVideoFiles = 2,
        InvalidVideoFilename = 3,
        VideoFileNotFound = 4,
        InvalidGpxFilename = 5,
        GpxFileNotFound = 6,
        FailedToLoadGpxFile = 7,
        InvalidGpxFormat = 8,
        GpsStartTimeGreaterThanEndTime = 9,
        DurationDifferenceTooBig = 10,
        InvalidTimeInGpsData = 11,
        NoPointsInGpsData = 12,
        NoValidPointsInGpsData = 13,
        InvalidGpsSegments = 14
    }
}
