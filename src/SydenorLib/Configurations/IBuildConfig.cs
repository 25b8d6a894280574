/*
 * Exposes whether the build is a debug build and its build number.
 */
namespace SydenorLib.Configurations
{
    public interface IBuildConfig
    {
        bool IsDebug { get; }

        int BuildNumber { get; }
    }
}
