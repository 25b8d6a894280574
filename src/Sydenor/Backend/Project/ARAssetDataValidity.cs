/*
 * Holds the per-field validation states of an asset's name and URL.
 */
namespace Sydenor.Backend.Project
{
    public class ARAssetDataValidity
    { 
        public ARAssetDataValidationState Name;
        public ARAssetDataValidationState AssetUrl;
    }
}
