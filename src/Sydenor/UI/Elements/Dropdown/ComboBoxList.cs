/*
 * Popup list for dropdowns. A full-size absolute background catches clicks outside the list and
 * closes the popup, and a zero-size anchor placed next to the owning element holds the actual
 * items. Open attaches the popup to the nearest ancestor with the background-image class, and
 * every geometry change places it again against that owner. Items are either plain labels reported
 * through OnSelect or checkable rows reported through OnCheckableToggle and optionally OnRemove,
 * and each callback receives the item's position. HideOnSelect decides whether an item click
 * closes the popup and raises OnHide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.UI.Elements.Utils;
using SydenorLib.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Dropdown
{
    public class ComboBoxList : VisualElement
    {
        public static string className = "combobox-list";
        public static string backgroundClassName = className + "__background";
        public static string listItemClassName = className + "__item";
        public static string labelClassName = className + "__label";
        public static string checkboxClassName = className + "__checkbox";
        public static string removeClassName = className + "__remove";

        public enum ComboPosition
        {
            Auto,
            Above,
            Bellow
        }

        public bool HideOnSelect { get; set; } = true;
        public Vector2 PlacementOffset { get; set; } = Vector2.zero;
        public Action OnHide { get; set; }
        public Action<int> OnSelect { get; set; }
        public Action<int, bool> OnCheckableToggle { get; set; }
        public Action<int> OnRemove { get; set; }
        public ComboPosition PreferredPosition { get; set; }

        VisualElement listAnchor, list, placementParent;

        public void Open(VisualElement parent)
        {
            placementParent = parent;
            var root = FindRoot(parent);

            if (root == null)
            {
                Debug.LogError("Couldn't find root of element " + parent.name);
                return;
            }

            // One list per root: a ComboBoxList already found under the root is detached before
            // this one is added.
            root.Q<ComboBoxList>()?.RemoveFromHierarchy();
            root.Add(this);   
        }

        public ComboBoxList(float width)
        {
            name = "comboBoxList";
            AddToClassList(backgroundClassName);

            // Background
            style.flexGrow = 1;
            style.position = Position.Absolute;
            style.top = 0;
            style.left = 0;
            style.right = 0;
            style.bottom = 0;

            // Item handlers stop propagation, so a click that reaches the background lies outside
            // every item and closes the popup.
            RegisterCallback<ClickEvent>((e) =>
            {
                RemoveFromHierarchy();
                OnHide?.Invoke();
                e.StopPropagation();
            });

            // List placement anchor
            listAnchor = new VisualElement();
            // The anchor has no size and is moved by PlaceNextToParent; the list hangs off it,
            // either upward or downward.
            listAnchor.name = "listAnchor";
            listAnchor.style.width = 0f;
            listAnchor.style.height = 0f;
            listAnchor.style.position = Position.Absolute;
            listAnchor.style.alignItems = Align.Center;

            Add(listAnchor);

            // List
            list = new VisualElement();
            list.name = "list";
            list.AddToClassList(className);
            list.style.position = Position.Absolute;
            list.style.minWidth = width;

            listAnchor.Add(list);

            // Placement needs the list's resolved height, which is known only after layout, so it
            // runs again on each geometry change.
            RegisterCallback<GeometryChangedEvent>((e) =>
            {
                if (placementParent != null)
                    PlaceNextToParent(placementParent, FindRoot(placementParent));
            });
        }

        public ComboBoxList(IReadOnlyCollection<string> options, int selected, float width) : this(width)
        {
            SetTextOptions(options, selected);
        }

        public void SetTextOptions(IReadOnlyCollection<string> options, int selected)
        {
            list.Clear();
            for (int i = 0; i < options.Count; i++)
                AddLabelOption(options.ElementAt(i), i == selected);
        }

        public void SetCheckableOptions(IReadOnlyCollection<string> options, IReadOnlyCollection<bool> states,
            IReadOnlyCollection<Color> colors = null, IReadOnlyCollection<bool> removable = null)
        {
            list.Clear();
            // Colors must match the option count when given; removable flags are read per index
            // only when supplied.
            if (options.Count != states.Count || colors != null && colors.Count != states.Count)
                throw new Exception("All parameters must have same length.");

            for (int i = 0; i < options.Count; i++)
                AddCheckableOption(options.ElementAt(i), states.ElementAt(i), 
                    colors?.ElementAt(i), removable != null && removable.ElementAt(i));
        }

        public void AddLabelOption(string text, bool selected)
        {
            var label = new Label(text);
            label.pickingMode = PickingMode.Ignore;
            label.AddToClassList(labelClassName);

            // The index is captured before the item is added, so it equals the item's position:
            // the third option added gets index 2.
            int index = list.childCount;
            AddOption(selected, (item) =>
            {
                OnSelect?.Invoke(index);
                OptionClicked();
            }, label);
        }

        private void AddCheckableOption(string text, bool selected, Color? color = null, bool removable = false)
        {
            int index = list.childCount;
            var label = new Label(text);
            if (color != null)
                label.style.color = new StyleColor(color.Value);
            label.pickingMode = PickingMode.Ignore;
            label.AddToClassList(labelClassName);

            var check = new VisualElement();
            check.pickingMode = PickingMode.Ignore;
            check.AddToClassList(checkboxClassName);
            if (selected)
                check.AddToClassList("checked");

            var elements = new[] { label, check };
            if (removable)
            {
                var remove = new VisualElement();
                // The label and checkbox ignore picking so that clicks land on the row. The remove
                // button is pickable and stops propagation, so removing a row does not also toggle
                // it.
                remove.pickingMode = PickingMode.Position;
                remove.AddToClassList(removeClassName);
                remove.RegisterCallback<ClickEvent>((e) =>
                {
                    OnRemove.Invoke(index);
                    e.StopPropagation();
                });

                elements = new[] { label, check, remove };
            }

            AddOption(false, (item) =>
            {
                // The checked class is flipped on the checkbox, and the value ToggleClass returns
                // is reported along with the index.
                bool result = check.ToggleClass("checked");
                OnCheckableToggle?.Invoke(index, result);
                OptionClicked();
            }, elements);
        }

        private void AddOption(bool selected, Action<VisualElement> onClick, params VisualElement[] children)
        {
            var item = new VisualElement();
            item.AddToClassList(listItemClassName);
            if (selected)
                item.AddToClassList("selected");

            // Stopping propagation keeps the click from reaching the background handler, so
            // OptionClicked and HideOnSelect decide whether the popup closes.
            item.RegisterCallback<ClickEvent>((e) =>
            {
                onClick.Invoke(item);
                e.StopPropagation();
            });

            children.ForEach(x => item.Add(x));
            list.Add(item);
        }

        private void OptionClicked()
        {
            if (HideOnSelect)
            {
                RemoveFromHierarchy();
                OnHide?.Invoke();
            }
        }

        private void PlaceNextToParent(VisualElement parent, VisualElement root)
        {
            if (parent == null || root == null)
                return;

            var parentNode = parent.worldBound;
            // The anchor goes to the owner's horizontal centre, shifted by PlacementOffset.x.
            listAnchor.style.left = parentNode.x + parentNode.width / 2f + PlacementOffset.x;

            float freeSpaceAbove = parent.worldBound.y;
            // Space above is the owner's top edge in world coordinates; space below is the root
            // height minus the owner's bottom edge.
            float freeSpaceBellow = root.resolvedStyle.height - parent.worldBound.yMax;
            float heightNeeded = list.resolvedStyle.height;

            bool preferBellow = freeSpaceBellow > heightNeeded && PreferredPosition == ComboPosition.Bellow;
            bool preferAbove = freeSpaceAbove > heightNeeded && PreferredPosition == ComboPosition.Above;
            bool dockAbove = freeSpaceAbove > freeSpaceBellow;

            // A preferred side is used only if the list fits there; otherwise the list takes the
            // side with more room. Example: root 1000 high, owner from 700 to 740, list 200 high
            // gives 700 above and 260 below, so Auto opens above, and Bellow opens below because
            // 200 fits in 260.
            if (preferAbove || !preferBellow && dockAbove)
            {
                listAnchor.style.top = parent.worldBound.y - PlacementOffset.y;
                // Pinning the list's bottom to the anchor makes it grow upward from the owner's
                // top edge.
                list.style.bottom = 0f;
            }
            else
            {
                listAnchor.style.top = parentNode.yMax + PlacementOffset.y;
                list.style.top = 0f;
            }
        }

        public static VisualElement FindRoot(VisualElement obj)
        {
            // The search starts at the parent, so the element itself is never returned, and the
            // result is null when no ancestor has the background-image class.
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
    }
}
