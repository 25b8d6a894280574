/*
 * Wires a new-project dialog's UXML elements by name: it fills in localized texts, exposes the
 * typed project name, and raises CreateProjectButtonClicked or CancelButtonClicked for the caller
 * to handle. The caller does the validation and reports problems through SetError, and any edit to
 * the name clears that error again.
 */
using System;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Projects.Dialogs
{
    public class NewProjectDialog : DialogBase
    {
        private const string TextFieldErrorClassName = "textFieldError";
        private TextField projectNameTextField;
        private Label errorLabel;
        private Button createProjectButton;
        private Button cancelButton;

        public NewProjectDialog(VisualElement root)
        {
            Root = root;

            root.Q<Label>("TitleLabel").text = I18n.Ugc.Get("newProject");
            root.Q<Label>("ProjectNameLabel").text = I18n.Ugc.Get("projectName");
            projectNameTextField = root.Q<TextField>("ProjectNameTextField");
            // Any text change clears a shown error, so a message from a failed attempt disappears
            // as soon as the user edits the name.
            projectNameTextField.RegisterCallback<ChangeEvent<string>>(evt => SetError(null));
            // Pressing Return or keypad Enter in the field raises the same callback as the create
            // button, so both paths reach one handler.
            projectNameTextField.RegisterCallback<KeyUpEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    CreateProjectButtonClicked?.Invoke();
                }
            });
            errorLabel = root.Q<Label>("ErrorLabel");
            createProjectButton = root.Q<Button>("CreateProjectButton");
            createProjectButton.text = I18n.Ugc.Get("createProject").ToUpper();
            createProjectButton.clicked += () => { CreateProjectButtonClicked?.Invoke(); };
            cancelButton = root.Q<Button>("CancelButton");
            cancelButton.clicked += () => { CancelButtonClicked?.Invoke(); };
            cancelButton.text = I18n.Ugc.Get("cancel").ToUpper();
        }

        public Action CreateProjectButtonClicked { get; set; }
        public Action CancelButtonClicked { get; set; }

        public override VisualElement Root { get; }

        public string ProjectName => projectNameTextField.text;

        public override void Focus()
        {
            projectNameTextField.Focus();
        }

        /// <summary>
        /// Null hides the error label and removes the error style from the text field; any non-null
        /// message, even an empty one, shows the label and marks the field.
        /// </summary>
        public void SetError(string errorMessage)
        {
            errorLabel.text = errorMessage ?? string.Empty;
            errorLabel.SetDisplay(errorMessage != null);
            if (errorMessage != null)
            {
                projectNameTextField.AddToClassList(TextFieldErrorClassName);
            }
            else
            {
                projectNameTextField.RemoveFromClassList(TextFieldErrorClassName);
            }
        }
    }
}
