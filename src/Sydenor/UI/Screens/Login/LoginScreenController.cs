/*
 * Drives the login flow for LoginScreen. When the screen initializes, it shows the app version and
 * may show an update dialog. On submit, it validates the input, signs in through ILoginManager,
 * sends analytics and navigates to the startup screen. Services come from the IoC container in the
 * constructor, and every result goes back through the screen's setters and dialogs. The single
 * loginTask field makes sure a submit is ignored, not queued, while an earlier attempt is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Caliburn.Micro;
using Sydenor.Backend;
using Sydenor.Backend.Auth;
using Sydenor.Backend.Auth.AnalyticsNew;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Updater;
using Sydenor.UI.Dialogs;
using Sydenor.Utils.Services;
using SydenorLib.Analytics;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.UI.Screens.Login
{
    public class LoginScreenController : ScreenController
    {
        private readonly ILoginManager loginManager;
        private readonly ILoginAnalyticsEventManager loginAnalyticsEventManager;
        private readonly AppVersionManager updater;
        private readonly LoginScreen screen;

        private readonly LoginInputValidator loginInputValidator;

        /// <summary>
        /// The latest login attempt, or null before the first one. LoginAsync reads it to tell
        /// whether an attempt is still running.
        /// </summary>
        private Task loginTask;

        public LoginScreenController(LoginScreen screen)
        {
            this.screen = screen;
            loginManager = IoC.Get<ILoginManager>();
            loginAnalyticsEventManager = IoC.Get<ILoginAnalyticsEventManager>();
            updater = IoC.Get<AppVersionManager>();

            loginInputValidator = new LoginInputValidator();
        }

        public void InitScreen()
        {
            screen.SetVersion($"v{AppConfig.Version}");

            CheckShowUpdateDialog();
        }

        /// <summary>
        /// If two Enter presses come in quickly, the second call sees an unfinished loginTask and
        /// returns at once, so only one request goes out. Otherwise the new attempt is stored
        /// before it is awaited.
        /// </summary>
        public async Task LoginAsync(string email, string password)
        {
            // Do nothing if previous login is not completed yet. Avoid double logins.
            if (loginTask != null && !loginTask.IsCompleted)
            {
                return;
            }

            loginTask = LoginInternalAsync(email, password);
            await loginTask;
        }

        public void UpdateApp()
        {
            // This local hides the AppVersionManager field of the same name. The AppUpdater is
            // added to the screen's GameObject only once and reused after that, so Init and its
            // failure callback run only the first time.
            var updater = screen.gameObject.GetComponent<AppUpdater>();
            if (updater == null)
            {
                updater = screen.gameObject.AddComponent<AppUpdater>();
                updater.Init(screen.ShowDownloadInstallerFailedDialog);
            }

            updater.UpdateApp();
        }

        private void CheckShowUpdateDialog()
        {
            // A required update takes precedence. The "available" dialog is shown only while the
            // UIController flag allows it, and the flag is cleared right after, so a later visit
            // to this screen does not show it again.
            if (updater.IsRequiredUpdate)
            {
                screen.ShowUpdateRequiredDialog();
            }
            else if (updater.IsNewVersionAvailable && UIController.Instance.AllowShowingUpdateAvailableDialog)
            {
                screen.ShowUpdateAvailableDialog();
                UIController.Instance.AllowShowingUpdateAvailableDialog = false;
            }
        }

        private async Task LoginInternalAsync(string email, string password)
        {
            // Clears every message left from an earlier attempt before it validates again.
            screen.HideErrorMessages();

            // These keys must match the names passed to GetErrorMessage below.
            var inputValues = new Dictionary<string, string>
            {
                {"email", email},
                {"password", password},
            };

            if (!loginInputValidator.ValidateAll(inputValues))
            {
                var emailError = loginInputValidator.GetErrorMessage("email");
                var passwordError = loginInputValidator.GetErrorMessage("password");

                // Both setters are called even when one result is null, which hides any error for
                // that field.
                screen.SetEmailError(emailError);
                screen.SetPasswordError(passwordError);

                // Focus goes to the first invalid field in form order: the email whenever it is
                // invalid, alone or with the password, and otherwise the password.
                if (emailError != null && passwordError != null)
                {
                    screen.SetEmailFocus();
                }
                else if (emailError != null)
                {
                    screen.SetEmailFocus();
                }
                else if (passwordError != null)
                {
                    screen.SetPasswordFocus();
                }

                return;
            }

            try
            {
                // A validation failure returns before this point, so the loading overlay is shown
                // only for a real request. The finally block hides it again after success or any
                // exception.
                screen.ShowFullScreenLoading();

                var result = await loginManager.LoginByPassword(email, password);

                // The success event is fire-and-forget. Navigation is awaited inside the try, so
                // if navigation throws, it is also reported as a failed login.
                loginAnalyticsEventManager.SendLoginSucceededAsync(AuthType.EmailPass, result).AsyncCall();
                await UIController.Instance.NavigateToStartupScreenAsync();
            }
            catch (Exception e)
            {
                loginAnalyticsEventManager.SendLoginFailedAsync(AuthType.EmailPass, e.ToAnalyticReasonMessage()).AsyncCall();

                var message = GetEmailAuthExceptionMessage(e);
                screen.SetLoginError(message);
                // Focus returns to the email only when there is a message to show.
                if (message != null)
                {
                    screen.SetEmailFocus();
                }
            }
            finally
            {
                screen.HideFullScreenLoading();
            }
        }

        /// <summary>
        /// Turns an exception into a localized message. An invalid client gives the app-version
        /// message, an invalid grant gives the wrong email or password message, and anything else
        /// goes to GetOAuthProviderExceptionMessage.
        /// </summary>
        private string GetEmailAuthExceptionMessage(Exception e) =>
            e switch
            {
                OAuth2InvalidClientException _ => I18n.Other.Get("loginInvalidAppVersion"),
                OAuth2InvalidGrantException _ => I18n.Other.Get("loginInvalidEmailOrPasswordError"),
                _ => GetOAuthProviderExceptionMessage(e)
            };

        private string GetOAuthProviderExceptionMessage(Exception e)
        {
            // For a BackendException, the user sees the generic error text followed by ": " and
            // the exception's own message. Any other exception is logged as a warning, and the
            // user sees only the generic text.
            if (e is BackendException)
            {
                return I18n.Other.Get("loginError") + ": " + e.Message;
            }

            Log.Warn(e, "AuthProvider finished by error: {Message}", e.Message);
            return I18n.Other.Get("loginError");
        }
    }
}
