/*
 * Names four platforms as values of a single enum type.
 */
namespace SydenorLib.Common
{
    public enum PlatformType
    {
        /// <summary>
        /// Being first, Windows has value 0, so it is the default.
        /// </summary>
        Windows,
        Mac,
        Android,
        Ios
    }
}
