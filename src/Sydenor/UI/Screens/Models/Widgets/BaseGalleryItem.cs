/*
 * Base class for gallery tiles. It finds the ObjectPreview element, raises Clicked when it is
 * clicked, and stops the event there so handlers higher up don't react to the same click.
 */
using System;
using Sydenor.UI.Elements.Utils;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Models.Widgets
{
    public class BaseGalleryItem : TemplateManagementScript
    {
        public event Action Clicked;
        
        protected readonly VisualElement obj;

        protected BaseGalleryItem(VisualElement root) : base(root)
        {
            obj = root.Q("ObjectPreview");
            obj.RegisterCallback<ClickEvent>(e =>
            {
                Clicked?.Invoke();
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            obj.tooltip = "|AddAssetToGallery";

            obj.DeactivateChildrenPicking();
        }

        public void SetClass(string cls, bool enable)
        {
            obj.SetClass(cls, enable);
        }
    }
}
