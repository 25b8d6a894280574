/*
 * Shared integer constants for the AR code, three of them named as layers.
 */
namespace Sydenor.Backend.AR
{
    public static class ARConstants
    {
        public const int AREnvironmentLayer = 9;
        public const int ARManipulatorLayer = 10;
        public const int ARModelsLayer = 11;
        public const int Atelier = 12;
    }
}
