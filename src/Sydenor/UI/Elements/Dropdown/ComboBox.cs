/*
 * Dropdown field that shows the selected string from Options and, when clicked, opens a
 * ComboBoxList popup under the nearest root ancestor. Picking an entry in the popup sets
 * SelectedIndex. That updates the label and raises SelectedIndexChanged only when the index
 * actually changes, while SetSelectedIndexWithoutNotify updates the label without the event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Dropdown
{
    [UxmlElement]
    public partial class ComboBox : VisualElement
    {
        [UxmlAttribute]
        public bool Toggle
        {
            // Reading always gives false; assigning true opens the popup, so the attribute works
            // as a trigger.
            get => false;
            set
            {
                if (value)
                    Open();
            }
        }

        [UxmlAttribute]
        public List<string> Options
        {
            get => options;
            set
            {
                options = value;
                UpdateOptions();
            }
        }

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                // Out-of-range values are clamped, for example 7 with three options becomes 2.
                int clampedValue = Mathf.Clamp(value, 0, options.Count - 1);
                if (clampedValue == selectedIndex)
                    return;
                selectedIndex = clampedValue;
                selectedContent.text = options[selectedIndex];
                SelectedIndexChanged?.Invoke(selectedIndex);
            }
        }

        public void SetSelectedIndexWithoutNotify(int value)
        {
            int clampedValue = Mathf.Clamp(value, 0, options.Count - 1);
            selectedIndex = clampedValue;
            selectedContent.text = options[selectedIndex];
        }

        public event Action<int> SelectedIndexChanged;

        private Label selectedContent;
        private VisualElement icon;

        private List<string> options = new List<string>();
        private int selectedIndex = 0;

        public ComboBox()
        {
            AddToClassList("combobox");

            selectedContent = new Label();
            selectedContent.AddToClassList("combobox__selected-content");
            selectedContent.pickingMode = PickingMode.Ignore;
            Add(selectedContent);

            icon = new VisualElement();
            icon.AddToClassList("combobox__icon");
            icon.pickingMode = PickingMode.Ignore;
            Add(icon);

            RegisterCallback<ClickEvent>(e => Open());

            UpdateOptions();
        }

        private void UpdateOptions()
        {
            // With no options the label shows a placeholder and the stored index is left as it is.
            if (options == null || options.Count == 0)
            {
                selectedContent.text = "--null--";
                return;
            }

            // The setter returns early when the clamped index is unchanged, so the next line
            // writes the label again; if clamping moves the index, SelectedIndexChanged fires.
            SelectedIndex = Mathf.Clamp(selectedIndex, 0, options.Count - 1);
            selectedContent.text = options[selectedIndex];
        }

        private void Open()
        {
            // A new list is built on every open, with a minimum width equal to this element's
            // current width.
            new ComboBoxList(options, selectedIndex, resolvedStyle.width)
            {
                HideOnSelect = true,
                OnSelect = (i) =>
                {
                    SelectedIndex = i;
                }
            }.Open(this);
        }
    }
}
