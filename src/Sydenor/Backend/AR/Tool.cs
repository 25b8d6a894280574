/*
 * Editor tools. Because None is declared last, default(Tool) is Move rather than None.
 */
namespace Sydenor.Backend.AR
{
    public enum Tool
    {
        Move,
        Rotate,
        Scale,
        Replace,
        Select,
        Distance,
        None,
    }
}
