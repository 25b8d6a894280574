/*
 * Twelve screen steps with implicit values, Import being 0 and ModelEditor 11.
 */
namespace Sydenor.UI.Screens.Common
{
    public enum ScreenStep
    {
        Import,
        Cutting,
        Submit,
        StartFinish,
        Segments,
        LaneWidth,
        Models,
        Lighting,
        Visibility,
        HeightProfile,
        Summary,
        ModelEditor,
    }
}
