/*
 * Axis a manipulator acts on: none, X, Y, Z, or all.
 */
namespace Sydenor.Backend.AR
{
    public enum ManipulatorAxis
    {
        None,
        X,
        Y,
        Z,
        All
    }
}
