/*
 * Shows a splash of background, logo and text while the app starts, then fades it out and removes
 * it. The first Update launches Init, which bootstraps the backend, checks whether an update is
 * required and, if not, logs in the last user, then adds UIController to the configured object.
 * Once Init is done and ScreensManager has at least one screen, the splash fades out in stages and
 * destroys itself. When skipInEditor is set and the app runs in the editor, it is destroyed at
 * once instead. Three flags make Init start once, mark it finished, and keep the fade from
 * restarting.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend;
using Sydenor.Backend.Auth;
using Sydenor.Backend.Auth.AnalyticsNew;
using Sydenor.Backend.Auth.Model;
using Sydenor.Backend.User.Model;
using Sydenor.Backend.Updater;
using SydenorLib.Analytics;
using SydenorLib.Configurations;
using Sydenor.UI.Analytics;
using Sydenor.UI.Screens;
using SydenorLib.UI.Controller;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;
using Sydenor.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Graphic = UnityEngine.UI.Graphic;
using Time = UnityEngine.Time;
using SydenorLib.Maths;

namespace Sydenor.UI
{
    public class UIControllerPreloader : MonoBehaviourWithLog
    {
        [SerializeField] private bool skipInEditor;
        [SerializeField] private GameObject gameObjectToPlaceUIController;
        [SerializeField] private Image background;
        [SerializeField] private Image logo;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private float fadeDuration;
        [SerializeField] private float delay;
        [SerializeField] private float minimumLogoDelay;

        private bool initialized;
        private bool initializing;
        private bool fadeOutStarted;

        /// <summary>
        /// Init sets initializing before its first await, so the next frame sees it as true and
        /// does not start a second run.
        /// </summary>
        private void Update()
        {
            if (!initializing)
                Init().AsyncCall();

            if (initialized && ScreensManager.Instance.ScreensCount > 0 && !fadeOutStarted)
            {
                if (skipInEditor && SystemConfig.IsEditor)
                {
                    DestroyPreloader();
                }
                else
                {
                    FadeOut();
                }
            }
        }

        private void FadeOut()
        {
            StartCoroutine(FadeOutCoroutine());
            // Set right after the coroutine starts, so later Updates skip this branch.
            fadeOutStarted = true;
        }

        /// <summary>
        /// If bootstrapping throws, the app quits with -1 and initialized stays false, so the
        /// splash never fades. Login failures do not stop startup: UIController is added whatever
        /// the login result.
        /// </summary>
        private async Task Init()
        {
            initializing = true;

            try
            {
                AppBootstrapper.Init();
            }
            catch (Exception e)
            {
                log.Fatal(e, $"Backend init failed: {e.StrictToString()}");
                Sydenor.Utils.ApplicationUtils.Quit(-1);
                return;
            }

            await CheckAndLoginUser();

            gameObjectToPlaceUIController.AddComponent<UIController>();
            initialized = true;
        }

        /// <summary>
        /// Skips login and returns null when an update is required; Init does not use the returned
        /// profile.
        /// </summary>
        private async Task<IUserProfile> CheckAndLoginUser()
        {
            return await TryIsAppUpdateRequired()
                ? null
                : await TryLoginLastLoggedUser();
        }

        /// <summary>
        /// Analytics events are started without being awaited. A null profile sends no event; an
        /// exception sends a failure event, is logged and yields null.
        /// </summary>
        private async Task<IUserProfile> TryLoginLastLoggedUser()
        {
            var loginAnalyticsEventManager = IoC.Get<ILoginAnalyticsEventManager>();
            try
            {
                var userProfile = await IoC.Get<ILoginManager>().LoginLastLoggedUser();
                if (userProfile != null)
                    loginAnalyticsEventManager.SendLoginSucceededAsync(AuthType.UserId, userProfile).AsyncCall();

                return userProfile;
            }
            catch (Exception e)
            {
                loginAnalyticsEventManager.SendLoginFailedAsync(AuthType.UserId, e.ToAnalyticReasonMessage()).AsyncCall();
                log.Error(e, "{Name} failed: {Message}", nameof(TryLoginLastLoggedUser), e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns IsRequiredUpdate only when the check reports an update. No update, or any
        /// exception (logged as a warning), yields false, so login still proceeds.
        /// </summary>
        private async Task<bool> TryIsAppUpdateRequired()
        {
            try
            {
                var appVersionManager = IoC.Get<AppVersionManager>();
                if (await appVersionManager.CheckForUpdateAsync(CancellationToken.None))
                    return appVersionManager.IsRequiredUpdate;
            }
            catch (Exception e)
            {
                log.Warn(e, "{MethodName} failed: {Message}", nameof(TryIsAppUpdateRequired), e.Message);
            }

            return false;
        }

        /// <summary>
        /// Waits one frame and the minimum logo time. It then fades text and logo together, starts
        /// the background fade delay seconds later, and destroys the splash after another delay and
        /// one frame.
        /// </summary>
        private IEnumerator FadeOutCoroutine()
        {
            yield return null;
            // minimumLogoDelay is counted from app start, not from when the fade began, so a slow
            // startup may already be past it.
            yield return new WaitUntil(() => Time.realtimeSinceStartup > minimumLogoDelay);

            StartCoroutine(TweenAlphaCoroutine(text, 1.0f, 0.0f, fadeDuration));
            StartCoroutine(TweenAlphaCoroutine(logo, 1.0f, 0.0f, fadeDuration));

            yield return new WaitForSeconds(delay);
            StartCoroutine(TweenAlphaCoroutine(background, 1.0f, 0.0f, fadeDuration));

            yield return new WaitForSeconds(delay);
            yield return null;
            DestroyPreloader();
        }

        private void DestroyPreloader()
        {
            var go = gameObject;
            // Hidden now because Destroy only takes effect later in the frame.
            go.SetActive(false);
            Destroy(go);
        }

        /// <summary>
        /// Uses unscaled real time, so time-scale changes do not affect it. Only alpha changes,
        /// clamped to 0..1, once per frame, and the last pass runs at or after the end time. A
        /// duration of 0 or less skips the loop and leaves alpha as it is.
        /// </summary>
        private static IEnumerator TweenAlphaCoroutine<T>(T graphic, float from, float to, float duration)
            where T : Graphic
        {
            float timeStart = Time.realtimeSinceStartup;
            float timeCurrent = timeStart;

            while (timeCurrent < timeStart + duration)
            {
                timeCurrent = Time.realtimeSinceStartup;
                var color = graphic.color;
                color.a = VTMath.Clamp01(VTMath.Lerp(timeStart, from, timeStart + duration, to, timeCurrent));
                graphic.color = color;
                yield return new WaitForEndOfFrame();
            }
        }
    }
}
