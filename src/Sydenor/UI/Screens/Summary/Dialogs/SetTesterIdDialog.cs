/*
 * Binds a dialog to an existing UI Toolkit element tree and asks for a user id. The constructor
 * looks up child elements by name, sets their texts, and wires OK, Enter and Cancel to the two
 * public Action properties. The owner reads the entered text through RRCUserID and reports
 * problems back with SetError. Any edit to the field clears the error again.
 */
using System;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary.Dialogs
{
    public class SetTesterIdDialog : DialogBase
    {
        private const string TextFieldErrorClassName = "textFieldError";

        private TextField projectNameTextField;
        private Label errorLabel;
        private Button createProjectButton;
        private Button cancelButton;

        public Action CreateProjectButtonClicked { get; set; }
        public Action CancelButtonClicked { get; set; }

        public SetTesterIdDialog(VisualElement root)
        {
            Root = root;
            root.Q<Label>("TitleLabel").text = "Set RRC Tester ID";
            root.Q<Label>("ProjectNameLabel").text = "Enter firebaseID of user you want to use";
            projectNameTextField = root.Q<TextField>("ProjectNameTextField");
            
            // Any text change clears the error, so a message from SetError stays only until the
            // user edits the field.
            projectNameTextField.RegisterCallback<ChangeEvent<string>>(evt => { SetError(null); });
            // Enter on the main keyboard or the keypad runs the same callback as the OK button, so
            // the owner handles both in one place.
            projectNameTextField.RegisterCallback<KeyUpEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    CreateProjectButtonClicked?.Invoke();
                }
            });

            errorLabel = root.Q<Label>("ErrorLabel");
            createProjectButton = root.Q<Button>("CreateProjectButton");
            createProjectButton.text = "OK";
            // The lambda reads the property when the button is clicked, so actions assigned after
            // construction are used. A null action makes the click do nothing.
            createProjectButton.clicked += () => CreateProjectButtonClicked?.Invoke();

            cancelButton = root.Q<Button>("CancelButton");
            cancelButton.clicked += () => CancelButtonClicked?.Invoke();
            cancelButton.text = "CANCEL";
        }

        public override VisualElement Root { get; }

        /// <summary>
        /// Reads the field's current text on every access, untrimmed.
        /// </summary>
        public string RRCUserID => projectNameTextField.text;

        public override void Focus() => projectNameTextField.Focus();

        /// <summary>
        /// A null message hides the label and removes the error class. Any non-null string shows
        /// the label and marks the field, even an empty one.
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
