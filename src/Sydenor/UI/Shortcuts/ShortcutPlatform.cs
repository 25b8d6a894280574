/*
 * Platforms a shortcut can target; Both is 0 and therefore the default.
 */
namespace Sydenor.UI.Shortcuts
{
    public enum Platform
    {
        Both,
        Windows,
        MacOSX
    }
}
