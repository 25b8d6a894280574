namespace Sydenor.UI
{
    /// <summary>
    /// Mouse cursor shapes the AR controllers ask the edit screens to show over the video.
    /// </summary>
    public enum CursorStyle
    {
        Default,
        Pointer,
        Link,
        Add,
        NotAllowed,
        ECursorArrow,
        ECursorHand,
        ECursorModelAdd,
        ECursorModelAddHidden,
    }
}
