/*
 * Single modifier keys for shortcuts, None being 0 and the default.
 */
namespace Sydenor.UI.Shortcuts
{
    public enum Modifier
    {
        None,
        Control,
        Shift,
        Alt
    }
}
