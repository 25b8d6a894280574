/*
 * A list row with a checkbox, a name label, a colour indicator and a remove button, whose state
 * lives in the visual tree itself. The checked flag is the "checked" USS class, and text, colour
 * and remove visibility read and write the named child elements. Clicks reach owners through the
 * CheckboxClicked and RemoveClicked delegates, which Init wires up.
 */
using System;
using System.Linq;
using SydenorLib.Utils;
using UnityEngine;
using UnityEngine.UIElements;
using Sydenor.UI.Elements.Templates;
using Sydenor.UI.Elements.Utils;

namespace Sydenor.UI.Screens.HeightProfile.Widgets
{
    [UxmlElement]
    [UXML]
    public partial class ProfileListItem : Template
    {
        public Action<bool> CheckboxClicked;
        public Action RemoveClicked;

        public bool Checked
        {
            get => GetClasses().Contains("checked");
            set => this.SetClass("checked", value);
        }

        public string Text
        {
            get => this.Q<Label>("name").text;
            // Writes the same value to the label's text, the label's tooltip and the row's own
            // tooltip.
            set => this.Q<Label>("name").text = this.Q<Label>("name").tooltip = tooltip = value;
        }

        public Color Color
        {
            get => this.Q("color-indicator").style.unityBackgroundImageTintColor.value;
            set => this.Q("color-indicator").style.unityBackgroundImageTintColor = new StyleColor(value);
        }

        public bool ShowRemove
        {
            get => this.Q("remove").visible;
            // Uses visible rather than display, so the hidden button still takes up layout space.
            set => this.Q("remove").visible = value;
        }

        public void PickingModeSetAll(PickingMode mode)
        {
            // Only direct children are changed, not deeper descendants.
            Children().ForEach(child => { child.pickingMode = mode; });
        }

        protected override void Init()
        {
            base.Init();
            this.Q("checkbox").RegisterCallback<ClickEvent>(e =>
            {
                // The state is toggled before the callback runs, so the callback receives the new
                // value.
                Checked = !Checked;
                CheckboxClicked?.Invoke(Checked);
            });
            this.Q("remove").RegisterCallback<ClickEvent>(e =>
            {
                RemoveClicked?.Invoke();
            });
        }
    }
}
