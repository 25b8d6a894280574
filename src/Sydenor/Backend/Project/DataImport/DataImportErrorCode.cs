/*
 * Reasons a video and GPS data import fails. Codes start at 1, so the default value 0 matches no
 * named code.
 */
namespace Sydenor.Backend.Project.DataImport
{
    public enum DataImportErrorCode
    {
        Unknown = 1,
        VideoOpenFailed = 2,
        VideoMetadataStreamNotFound = 3,
        LowVideoResolution = 4,
        UnsupportedVideoAspectRatio = 5,
        LowVideoBitRate = 6,
        LowVideoFrameRate = 7,
        NoValidGpsPoints = 8,
        FirstValidGpsPointTooCloseToEnd = 9,
        NoTimeDifferencesBetweenGpsPoints = 10
    }
}
