/*
 * Floating toolbar for the selected AR models. It shows the selected model's name or a count, and
 * forwards move, rotate, scale, replace, clone, flip, fall, align, confirm and delete actions to
 * ARModelsController. It is visible only while models are selected and the controller doesn't ask
 * to hide it, and it follows the controller's selection and model events. Tool buttons map to Tool
 * values by list index, so the highlighted button and the controller's tool stay in step through
 * SetTool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR;
using Sydenor.Backend.Settings;
using Sydenor.UI.Analytics;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Shortcuts;
using UnityEngine.UIElements;
using SydenorLib.Utils.Threading;

namespace Sydenor.UI.Screens.Models.Widgets
{
    public class FloatingModelControl : TemplateManagementScript, IDisposable
    {
        private readonly ARModelsController controller;
        private readonly IUiAnalyticsManager analytics;
        private Label nameLabel;

        private Tool selectedTool;
        /// <summary>
        /// The setter only updates the highlight and doesn't tell the controller; SetTool does
        /// both.
        /// </summary>
        public Tool SelectedTool
        {
            get { return selectedTool; }
            set
            {
                selectedTool = value;
                SetToolVisually(value);
            }
        }

        /// <summary>
        /// A button's index in this list is cast to and from Tool, so each index must equal the
        /// integer value of the tool that button selects.
        /// </summary>
        private List<Button> toolButtons = new List<Button>();

        public FloatingModelControl(VisualElement root, ARModelsController controller, IUiAnalyticsManager analytics) : base(root)
        {
            this.controller = controller;
            this.analytics = analytics;
            nameLabel = Root.Q<Label>("Name");

            toolButtons.Add(Root.Q<Button>("MoveButton"));
            toolButtons.Add(Root.Q<Button>("RotateButton"));
            toolButtons.Add(Root.Q<Button>("ScaleButton"));
            // Added before ReplaceButton joins the list, so only the first three buttons get this
            // handler. IndexOf runs at click time.
            toolButtons.ForEach(x => x.clicked += () => SetTool((Tool)toolButtons.IndexOf(x)));
            toolButtons.Add(Root.Q<Button>("ReplaceButton"));

            new FloatingPanelController(Root, Root.Q("Handler"), FloatingPanelId.ModelsScreenToolSelector);

            RegisterCallbacks();
            Root.SetDisplay(false);
            // Sends the initial default value of selectedTool to the controller; no button is
            // highlighted at this point.
            controller.SetNewTool(selectedTool);
        }

        private void RegisterCallbacks()
        {
            controller.SelectionChanged += OnSelectionChanged;
            controller.ModelsChanged += OnSelectionChanged;

            Root.Q<Button>("ConfirmButton").clicked += () =>
            {
                controller.SelectModels(null, true);
                // When replace mode is active, it is left and the tool goes back to Move.
                if (toolButtons[(int)Tool.Replace].ClassListContains("selected"))
                {
                    controller.ChangeReplaceMode();
                    SetTool(Tool.Move);
                }

                analytics.SendModelConfirmButtonInteractionEventAsync().AsyncCall();
            };
            Root.Q<Button>("DeleteButton").clicked += () =>
            {
                controller.RemoveSelectedModels();
                if (toolButtons[(int) Tool.Replace].ClassListContains("selected"))
                {
                    controller.ChangeReplaceMode();
                    SetTool(Tool.Move);
                }

                analytics.SendModelTrashcanButtonInteractionEventAsync().AsyncCall();
            };

            var cloneButton = Root.Q<Button>("CloneButton");
            cloneButton.clicked += controller.CloneSelectedModels;
            // When the click matches the reverse-clone shortcut, a reverse clone also runs, in
            // addition to the normal clone handler above.
            cloneButton.RegisterCallback<ClickEvent>(evt =>
            {
                if(ShortcutController.Instance.CheckClickEvent(evt, ShortcutActionType.ModelToolsCloneReverse, false, false))
                    controller.CloneSelectedModelsReverse();
            });
            Root.Q<Button>("FlipButton").clicked += controller.FlipSelectedModels;
            Root.Q<Button>("FallButton").clicked += controller.FallSelectedModels;
            // Both handlers run on each click: replace mode toggles in the controller, then
            // SetTool turns Replace off to Move if it was already highlighted.
            Root.Q<Button>("ReplaceButton").clicked += controller.ChangeReplaceMode;
            Root.Q<Button>("ReplaceButton").clicked += () => SetTool(Tool.Replace);
            Root.Q<Button>("AlignButton").clicked += controller.AlignSelectedModels;

            // Lets the controller change the highlighted tool from its side.
            controller.ChangeToolButton += SetTool;
        }

        public void OnSelectionChanged()
        {
            if (controller.HideFloatingController)
            {
                Root.SetDisplay(false);
                return;
            }
            
            Root.SetDisplay(controller.SelectedModelIds.Count > 0);

            // One selected model shows its name; for example, three show "[3 models]".
            if (controller.SelectedModelIds.Count > 0)
                nameLabel.text = (controller.SelectedModelIds.Count == 1) ? controller.SelectedModels.First().Name : $"[{controller.SelectedModelIds.Count} models]";
        }

        public void SetTool(Tool tool)
        {
            // Choosing Replace while it is highlighted acts as a toggle back to Move.
            if (tool == Tool.Replace && toolButtons[(int)tool].ClassListContains("selected"))
                tool = Tool.Move;
            
            SetToolVisually(tool);

            controller.SetNewTool(tool);
        }

        private void SetToolVisually(Tool tool)
        {
            // Clears every highlight first, so exactly one tool button stays highlighted.
            toolButtons.ForEach(x => x.RemoveFromClassList("selected"));
            toolButtons[(int)tool].AddToClassList("selected");
        }

        public void Dispose()
        {
            controller.SelectionChanged -= OnSelectionChanged;
            controller.ModelsChanged -= OnSelectionChanged;
        }
    }
}
