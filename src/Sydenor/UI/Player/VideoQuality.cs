/*
 * Lists two video quality levels, High and Preview, as a plain enum.
 */
namespace Sydenor.UI.Player
{
    public enum VideoQuality
    {
        High,
        Preview,
    }
}
