/*
 * Template-based popup that Attach places inside a full-size overlay, added to the anchor's
 * nearest background-image ancestor and positioned above or below the anchor. Clicking the
 * overlay, or clicking any item added through AddChild when HideOnSelect is set, calls Dispose.
 * Dispose detaches the overlay with the box inside and raises OnHide. Style sheets distributed
 * while attached are added to the overlay.
 */
using System;
using Sydenor.UI.Elements.Templates;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.PopUpBox
{
    [USS]
    public class PopUpBox : DynamicTemplate
    {
        public enum ListPosition
        {
            Auto,
            Above,
            Bellow
        }

        public Vector2 PlacementOffset { get; set; } = Vector2.zero;

        public bool HideOnSelect { get; set; } = true;

        public ListPosition PreferredPosition { get; set; }

        public Action OnHide;

        readonly VisualElement itemTemplate;
        VisualElement overlay;

        public override void AddChild(VisualElement item, int index = -1)
        {
            base.AddChild(item, index);

            // Hide box on item selected
            item.RegisterCallback<ClickEvent>(
                e =>
                {
                    e.StopPropagation();
                    if (HideOnSelect)
                    {
                        Dispose();
                    }
                });
        }

        protected override void Init()
        {
            base.Init();
            // Dispose at init detaches any overlay and raises OnHide if a handler is already set.
            Dispose();
            AddToClassList("checkList");
        }

        public void Attach(VisualElement anchor)
        {
            // A repeated Attach drops the previous overlay before building a new one.
            overlay?.RemoveFromHierarchy();
            overlay = new VisualElement { name = "CheckListOverlay" };

            overlay.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                Dispose();
            });

            // Position is computed again on geometry changes because the box's height is resolved
            // only after layout.
            RegisterCallback<GeometryChangedEvent>((e) => UpdatePosition(anchor));
            FindRoot(anchor).Add(overlay);
            overlay.Add(this);

            UpdatePosition(anchor);
            DistributeStyles(overlay);
        }

        private void UpdatePosition(VisualElement anchor)
        {
            float freeSpaceAbove = anchor.worldBound.y;
            float freeSpaceBellow = overlay.worldBound.height - anchor.worldBound.yMax;
            float heightNeeded = resolvedStyle.height;

            bool preferBellow = freeSpaceBellow > heightNeeded && PreferredPosition == ListPosition.Bellow;
            bool preferAbove = freeSpaceAbove > heightNeeded && PreferredPosition == ListPosition.Above;
            bool dockAbove = freeSpaceAbove > freeSpaceBellow;

            // Same rule as the combo list: a preferred side is used only if the box fits,
            // otherwise the side with more space. Example: overlay 800 high, anchor from 500 to
            // 530, box 150 high, no offset: 500 above beats 270 below, so top is 500 - 150 = 350.
            float top = (preferAbove || !preferBellow && dockAbove)
                ? anchor.worldBound.position.y - heightNeeded - PlacementOffset.y
                : anchor.worldBound.position.y + anchor.worldBound.height + PlacementOffset.y;
            // The box lines up with the anchor's left edge instead of its centre.
            style.left = anchor.worldBound.position.x + PlacementOffset.x;
            style.top = top;
        }

        private static VisualElement FindRoot(VisualElement obj)
        {
            var parent = obj?.parent;
            while (true)
            {
                if (parent == null)
                {
                    return null;
                }
                if (parent.ClassListContains("background-image"))
                {
                    return parent;
                }
                parent = parent.parent;
            }
        }


        protected override void OnDistributeStyle(StyleSheet sheet)
        {
            if (overlay != null)
            {
                // A sheet is added to the overlay only when this element does not already hold it;
                // after Dispose clears the overlay, nothing is added.
                if (!styleSheets.Contains(sheet))
                {
                    overlay.styleSheets.Add(sheet);

                }
            }
        }

        public void Dispose()
        {
            overlay?.RemoveFromHierarchy();
            OnHide?.Invoke();
            overlay = null;
        }
    }
}
