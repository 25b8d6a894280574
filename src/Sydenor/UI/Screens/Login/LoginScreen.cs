/*
 * Builds the login form from a UI Toolkit tree: it finds labels, text fields and the login button
 * by name, fills in localized captions and wires keyboard and click handlers. Both ways to submit,
 * Enter in the password field or the button, pass the current email and password text to
 * LoginScreenController.LoginAsync without awaiting it. The controller reports results back only
 * through the public setters and dialog methods here. Those methods use fields assigned in
 * LoadViews, so they work only after it has run.
 */
using System;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements.Utils;
using Sydenor.Utils;
using SydenorLib.Utils.Threading;
using UnityEngine;
using UnityEngine.UIElements;

using static Sydenor.UI.Dialogs.SimpleDialog;

namespace Sydenor.UI.Screens.Login
{
    public class LoginScreen : UIScreen
    {
        /// <summary>
        /// USS class put on a text field while it shows an error and taken off when the error is
        /// cleared.
        /// </summary>
        private const string TextFieldErrorClassName = "textFieldError";

        private Label versionLabel;

        private TextField emailTextField;
        private Label emailErrorLabel;

        private TextField passwordTextField;
        private Label passwordErrorLabel;

        private Label loginErrorLabel;

        private LoginScreenController controller;

        protected override void Initialize()
        {
            base.Initialize();
            // The controller keeps this screen so it can call the setters and dialog methods
            // below.
            controller = new LoginScreenController(this);
        }

        protected override void LoadViews()
        {
            base.LoadViews();

            versionLabel = root.Q<Label>("VersionLabel");
            // Stays blank until the controller calls SetVersion from InitScreen.
            versionLabel.text = string.Empty;

            // Email.
            root.Q<Label>("EmailLabel").text = I18n.Ugc.Get("email");
            emailTextField = root.Q<TextField>("EmailTextField");
            emailTextField.value = string.Empty;
            // Any edit to the email clears its error, so an old message disappears as soon as the
            // user starts correcting the field.
            emailTextField.RegisterCallback<ChangeEvent<string>>(evt => SetEmailError(null));
            // Enter in the email field only moves focus to the password; it does not submit.
            emailTextField.RegisterCallback<KeyUpEvent>(evt =>
            {
                if (IsEnterKeyCode(evt.keyCode))
                {
                    passwordTextField.Focus();
                }
            });
            emailErrorLabel = root.Q<Label>("EmailErrorLabel");

            // Password.
            root.Q<Label>("PasswordLabel").text = I18n.Ugc.Get("password");
            passwordTextField = root.Q<TextField>("PasswordTextField");
            passwordTextField.value = string.Empty;
            passwordTextField.RegisterCallback<ChangeEvent<string>>(evt => SetPasswordError(null));
            // Enter in the password field submits through the same path as the login button.
            passwordTextField.RegisterCallback<KeyUpEvent>(evt =>
            {
                if (IsEnterKeyCode(evt.keyCode))
                {
                    OnLoginButtonClicked();
                }
            });
            passwordErrorLabel = root.Q<Label>("PasswordErrorLabel");

            loginErrorLabel = root.Q<Label>("LoginErrorLabel");

            var loginButton = root.Q<Button>("LoginButton");
            loginButton.text = I18n.Ugc.Get("logIn").ToUpper();
            loginButton.clicked += OnLoginButtonClicked;

            emailTextField.Focus();

            // The null-conditional call skips InitScreen if the controller has not been created
            // yet.
            controller?.InitScreen();
        }

        public void SetVersion(string version)
        {
            versionLabel.text = version;
        }

        public void HideErrorMessages()
        {
            SetEmailError(null);
            SetPasswordError(null);
            SetLoginError(null);
        }

        public void SetEmailError(string errorMessage)
        {
            // Null means no error: the label gets empty text and is hidden, and the field loses
            // the error class. Any non-null string, even an empty one, shows the label and marks
            // the field.
            emailErrorLabel.text = errorMessage ?? string.Empty;
            emailErrorLabel.SetDisplay(errorMessage != null);

            if (errorMessage != null)
            {
                emailTextField.AddToClassList(TextFieldErrorClassName);
            }
            else
            {
                emailTextField.RemoveFromClassList(TextFieldErrorClassName);
            }
        }

        public void SetEmailFocus()
        {
            emailTextField.Focus();
        }

        public void SetPasswordError(string errorMessage)
        {
            // Follows the same null and non-null rules as SetEmailError.
            passwordErrorLabel.text = errorMessage ?? string.Empty;
            passwordErrorLabel.SetDisplay(errorMessage != null);

            if (errorMessage != null)
            {
                passwordTextField.AddToClassList(TextFieldErrorClassName);
            }
            else
            {
                passwordTextField.RemoveFromClassList(TextFieldErrorClassName);
            }
        }

        public void SetPasswordFocus()
        {
            passwordTextField.Focus();
        }

        public void SetLoginError(string errorMessage)
        {
            // Only the label changes here; neither text field gets the error class, because this
            // error belongs to the attempt as a whole.
            loginErrorLabel.text = errorMessage ?? string.Empty;
            loginErrorLabel.SetDisplay(errorMessage != null);
        }

        public void ShowUpdateRequiredDialog()
        {
            // The "yes" button starts the update through the controller, and the "no" button quits
            // the application, so no button lets the user close the dialog and go on logging in.
            var dialog = Create(I18n.Ugc.Get("updateRequiredDialogTitle"), I18n.Ugc.Get("updateRequiredDialogMessage"),
                new ButtonDefinition(ButtonStyle.Active, I18n.Ugc.Get("updateRequiredDialogButtonYes"), d=> controller.UpdateApp()),
                new ButtonDefinition(ButtonStyle.Passive, I18n.Ugc.Get("updateRequiredDialogButtonNo"), () => ApplicationUtils.Quit()));

            ShowDialog(dialog);
        }

        public void ShowUpdateAvailableDialog()
        {
            // Unlike the required-update dialog, the "no" button only hides the dialog, so the
            // user can still log in.
            var dialog = Create(I18n.Ugc.Get("updateAvailableDialogTitle"), I18n.Ugc.Get("updateAvailableDialogMessage"),
                new ButtonDefinition(ButtonStyle.Active, I18n.Ugc.Get("updateAvailableDialogButtonYes"), d=> controller.UpdateApp()),
                new ButtonDefinition(ButtonStyle.Passive, I18n.Ugc.Get("updateAvailableDialogButtonNo"), HideDialog));

            ShowDialog(dialog);
        }

        public void ShowDownloadInstallerFailedDialog()
        {
            // The controller passes this method to AppUpdater.Init as the callback for a failed
            // download.
            var dialog = Create(I18n.Ugc.Get("downloadInstallerFailedDialogTitle"), I18n.Ugc.Get("downloadInstallerFailedDialogMessage"),
                new ButtonDefinition(ButtonStyle.Neutral, I18n.Ugc.Get("downloadInstallerFailedDialogButton"), HideDialog));

            ShowDialog(dialog);
        }

        private void OnLoginButtonClicked()
        {
            // AsyncCall runs the task without awaiting it. Repeated submits are dropped by the
            // controller's loginTask check, not here.
            controller.LoginAsync(emailTextField.text, passwordTextField.text).AsyncCall();
        }

        private bool IsEnterKeyCode(KeyCode keyCode)
        {
            // Counts both the main Return key and the numeric keypad Enter.
            return keyCode == KeyCode.Return || keyCode == KeyCode.KeypadEnter;
        }
    }
}
