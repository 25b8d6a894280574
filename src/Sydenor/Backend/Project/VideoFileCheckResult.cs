/*
 * Result of checking a project's video and GPS files, where OK is 0.
 */
namespace Sydenor.Backend.Project
{
    public enum VideoFileCheckResult
    {
        OK,
        VideoFileNotExist,
        VideoFileChanged,
        GpsFileNotExist
    }
}
