/*
 * Keeps a stack of UI screens, instantiated from prefabs as children of this object, with only the
 * top screen active. Push, pop and pop-to operations change the list and then call
 * UpdateScreensVisibility. That method toggles which screen is active and sends a screen-view
 * analytics event for the new top screen. A single instance registers itself in Awake and exposes
 * shared UI Toolkit assets through static properties, which need that instance to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.UI.Analytics;
using SydenorLib.Analytics.Model;
using UnityEngine;
using Caliburn.Micro;
using SydenorLib.Logging;
using UnityEngine.UIElements;
using global::SydenorLib.Utils.Threading;

namespace Sydenor.UI.Screens
{
    public class ScreensManager : MonoBehaviour
    {
        [SerializeField]
        private UIScreen[] screenPrefabs;

        [SerializeField]
        private VisualTreeAsset modalBackgroundAsset;
        [SerializeField]
        private VisualTreeAsset fullScreenLoadingAsset;
        [SerializeField]
        private VisualTreeAsset basicDialogAsset;
        [SerializeField]
        private VisualTreeAsset adminPanelAsset;
        [SerializeField]
        private VisualTreeAsset inRideMessageAsset;
        
        [SerializeField]
        protected VisualTreeAsset segmentTimelineAsset;
        
        private readonly List<UIScreen> screens = new List<UIScreen>();
        
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
        
        private IUiAnalyticsManager uiAnalyticsManager;
        /// <summary>
        /// Falls back to resolving from the IoC container whenever the field is null.
        /// </summary>
        private IUiAnalyticsManager Analytics => uiAnalyticsManager ?? IoC.Get<IUiAnalyticsManager>();

        public static ScreensManager Instance { get; set; }

        /// <summary>
        /// These static accessors read through Instance, so they only work after Awake has run.
        /// </summary>
        public static VisualTreeAsset ModalBackgroundAsset => Instance.modalBackgroundAsset;
        public static VisualTreeAsset FullScreenLoadingAsset => Instance.fullScreenLoadingAsset;
        public static VisualTreeAsset BasicDialogAsset => Instance.basicDialogAsset;
        public static VisualTreeAsset AdminPanelAsset => Instance.adminPanelAsset;
        public static VisualTreeAsset InRideMessageAsset => Instance.inRideMessageAsset;
        public static VisualTreeAsset SegmentTimelineAsset => Instance.segmentTimelineAsset;
        

        /// <summary>
        /// The last list element is the top; this is null when the stack is empty.
        /// </summary>
        public UIScreen TopScreen => screens.LastOrDefault();

        public int ScreensCount => screens.Count;

        private void Awake() {
            // A second ScreensManager throws here instead of replacing the registered one.
            if (Instance != null) {
                throw new InvalidOperationException("Creating more than one instance of ScreensManager singleton is not allowed.");
            }

            Instance = this;
        }

        public UIScreen GetScreen(int index) {
            // Indexes from the bottom of the stack, with 0 being the first screen pushed; an index
            // at or past the count gives null.
            return index < screens.Count ? screens[index] : null;
        }

        public T GetScreen<T>() where T : UIScreen {
            return GetScreen(typeof(T)) as T;
        }
        
        public UIScreen GetScreen(Type type) {
            // Matches the exact runtime type, not subclasses, and returns the lowest such screen
            // in the stack.
            return screens.FirstOrDefault(s => s.GetType() == type);
        }

        public int GetIndexOfScreen(UIScreen screen) {
            return screens.IndexOf(screen);
        }

        public bool ContainsScreen(UIScreen screen) {
            return screens.Contains(screen);
        }

        public T PushScreen<T>() where T : UIScreen {
            // The prefab must have exactly type T; a prefab of a subclass of T is not found.
            var prefab = screenPrefabs.FirstOrDefault(s => s.GetType() == typeof(T));
            if (prefab == null) {
                throw new ArgumentOutOfRangeException($"Screen {typeof(T).Name} is not defined.");
            }
            
            var screen = Instantiate(prefab, transform) as T;
            
            screens.Add(screen);
            // Hides every screen below the new one and reports the new screen to analytics.
            UpdateScreensVisibility();

            return screen;
        }

        public void PopScreen() {
            if (screens.Count == 0) {
                return;
            }

            DestroyTopScreen();
            UpdateScreensVisibility();
        }

        /// <summary>
        /// Removes all screens from the screen queue until reaching the given screen
        /// The given screen will be at the top
        /// </summary>
        public bool PopToScreen(UIScreen screen) {
            if (!screens.Contains(screen)) {
                return false;
            }

            // The loop ends because the screen is known to be in the list; if it is already on
            // top, nothing is destroyed.
            while (screen != TopScreen) {
                DestroyTopScreen();
            }
                
            UpdateScreensVisibility();
            return true;
        }
        
        public bool TryPopToScreen<TScreen>(out TScreen screen) where TScreen : UIScreen {
            // Unlike GetScreen, this accepts subclasses of TScreen and picks the topmost match, so
            // only screens above it are removed.
            screen = screens.OfType<TScreen>().LastOrDefault();
            if (screen == null) {
                return false;
            }

            while(TopScreen != screen) {
                DestroyTopScreen();
            }
                
            UpdateScreensVisibility();
            return true;
        }

        /// <summary>
        /// Destroys every screen without calling UpdateScreensVisibility, so no analytics event is
        /// sent.
        /// </summary>
        public virtual void Clear() {
            foreach(var screen in screens) {
                Destroy(screen.gameObject);
            }
            
            screens.Clear();
        }

        private void DestroyTopScreen() {
            if (screens.Count == 0) {
                return;
            }
            
            var screen = TopScreen;
            // The screen leaves the list at once, while Unity destroys its object at the end of
            // the frame.
            screens.Remove(screen);
            Destroy(screen.gameObject);
        }

        private void UpdateScreensVisibility() {
            for (var i = 0; i < screens.Count; ++i) {
                // Only the last index stays active; e.g. with three screens, indexes 0 and 1 are
                // deactivated and 2 is activated.
                screens[i].gameObject.SetActive(i == screens.Count - 1);
            }

            // The event is fired without awaiting; nothing is sent when the stack is empty.
            if (TopScreen != null) Analytics.SendScreenViewEventAsync(TopScreen.GetType().Name, AnalyticsComponentType.Screen).AsyncCall();
        }
    }
}
