/*
 * Reuses the gallery tile layout as an add button: it sets a tooltip, adds the AddButton class and
 * removes the tile's Image child.
 */
using Sydenor.UI.Elements.Utils;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Models.Widgets
{
    public class GalleryItemAddButton : BaseGalleryItem
    {
        public GalleryItemAddButton(VisualElement root) : base(root)
        {
            this.obj.tooltip = "|AddAssetToGallery";
            this.obj.AddToClassList("AddButton");
            this.obj.Q("Image").RemoveFromHierarchy();
        }
    }
}
