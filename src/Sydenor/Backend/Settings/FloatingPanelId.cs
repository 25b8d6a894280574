/*
 * Identifiers for the floating tool-selector panels of the height and models screens.
 */
namespace Sydenor.Backend.Settings
{
    public enum FloatingPanelId
    {
        HeightScreenToolSelector,
        ModelsScreenToolSelector
    }
}
