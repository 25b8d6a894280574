/*
 * Three ways a selection can change, with Replace as default value 0.
 */
namespace Sydenor.UI.Screens.Common
{
    public enum SelectionMode
    {
        Replace,
        Add,
        Subtract,
    }
}
