/*
 * Drives a palette of five tool buttons that map to the Tool enum by their position in
 * toolButtons, with the current one marked by the "selected" class. The Clamp button also opens a
 * dropdown of the controller's AdditionalAltitudes keys to choose the clamp target, and
 * RefreshTools recolours its icon to match that target. Reset clicks are forwarded through
 * ResetAllClicked, and the root is handed to a FloatingPanelController.
 */
using System;
using System.Linq;
using Sydenor.Backend.Settings;
using Sydenor.UI.Elements.PopUpBox;
using Sydenor.UI.Elements.Templates;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using SydenorLib.UI;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.HeightProfile.Widgets
{
    public class ToolSelector : TemplateManagementScript
    {
        /// <summary>
        /// The values must equal the button indices in toolButtons, because the click handler casts
        /// the index found by Array.IndexOf.
        /// </summary>
        public enum Tool
        {
            MoveSmooth = 0,
            MoveHard = 1,
            Flatten = 2,
            Clamp = 3,
            Smooth = 4,
        }

        public event Action ResetAllClicked;
        public Tool SelectedTool
        {
            get => selectedTool;
            set => SetTool(value);
        }

        private readonly Button[] toolButtons = new Button[5];
        private readonly HeightProfileScreenController controller;
        private readonly Button resetAllButton;
        private Tool selectedTool;
        private readonly VisualElement clampToolDropdownIcon;

        public ToolSelector(VisualElement root, HeightProfileScreenController controller) : base(root)
        {
            this.controller = controller;

            toolButtons[0] = Root.Q<Button>("MoveSmoothButton");
            toolButtons[1] = Root.Q<Button>("MoveHardButton");
            toolButtons[2] = Root.Q<Button>("FlattenButton");
            toolButtons[3] = Root.Q<Button>("ClampButton");
            toolButtons[4] = Root.Q<Button>("SmoothButton");

            clampToolDropdownIcon = toolButtons[3].Q("DropdownIcon");

            // This handler is subscribed before the selection handler below, and event handlers
            // run in subscription order. So the first click on Clamp only selects it, and the
            // dropdown opens on a later click once Clamp is already selected.
            toolButtons[3].clicked += OpenClampDropdown;

            toolButtons.ForEach(x =>
            {
                x.clicked += () => { SetTool((Tool)Array.IndexOf(toolButtons, x)); };
            });

            resetAllButton = Root.Q<Button>("ResetButton");
            resetAllButton.clicked += () =>
            {
                ResetAllClicked?.Invoke();
            };

            new FloatingPanelController(root, Root.Q("Handler"), FloatingPanelId.HeightScreenToolSelector)
            {
                Padding = new Insets(50, 0, 50, 0)
            };
        }

        private void SetTool(Tool tool)
        {
            selectedTool = tool;
            SetToolVisually(tool);
        }

        public void RefreshTools()
        {
            // Uses the target's position among the keys as the colour index, which matches the
            // colours given to the dropdown rows.
            clampToolDropdownIcon.style.unityBackgroundImageTintColor = controller.Screen.GetProfileColor(controller.AdditionalAltitudes.Keys.IndexOf(controller.CurrentClampToolTarget), 1f);
        }

        private void SetToolVisually(Tool tool)
        {
            toolButtons.ForEach(x => { x.RemoveFromClassList("selected"); });
            toolButtons[(int)tool].AddToClassList("selected");
        }

        private void OpenClampDropdown()
        {
            if (selectedTool != Tool.Clamp)
            {
                return;
            }

            var list = Template.Create<PopUpBox>();
            list.AddToClassList("clampToolList");
            list.PlacementOffset = new Vector2(0, 10);
            list.PreferredPosition = PopUpBox.ListPosition.Bellow;
            list.Attach(toolButtons[3]);

            for (int i = 0; i < controller.AdditionalAltitudes.Keys.Count; i++)
            {
                string s = controller.AdditionalAltitudes.Keys.ToArray()[i];
                var item = Template.Create<ProfileListItem>();
                item.Text = s;
                item.Checked = s == controller.CurrentClampToolTarget;
                item.Color = controller.Screen.GetProfileColor(i, 1f);
                // The children ignore pointer picking, so clicks land on the row itself and reach
                // the callback registered on it.
                item.PickingModeSetAll(PickingMode.Ignore);
                // This copy is needed because the loop variable i is shared by every iteration,
                // and the lambdas would otherwise all see its final value.
                int index = i;
                item.RegisterCallback<ClickEvent>(e =>
                {
                    var newTarget = controller.AdditionalAltitudes.Keys.ToArray()[index];
                    controller.CurrentClampToolTarget = newTarget;
                    // Keeps the tuple's first item and sets its flag to true, then asks the screen
                    // to update keyframes. The analytics send is started through AsyncCall rather
                    // than awaited.
                    controller.AdditionalAltitudes[newTarget] =
                        (controller.AdditionalAltitudes[newTarget].Item1, true);
                    controller.Screen.UpdateKeyframes();
                    controller.Analytics.SendHeightProfileChangeClampTargetInteractionEventAsync(newTarget).AsyncCall();
                });
                list.AddChild(item);
            }
        }
    }
}
