// Ignore Spelling: loginManager Utils

using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Sydenor.Backend.Auth;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.FeatureFlags.Messages;
using Sydenor.UI.Dialogs;
using Sydenor.UI.Elements;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Common;
using Sydenor.UI.Screens.Common.AdminPanel;
using Sydenor.UI.Shortcuts;
using SydenorLib.Logging;
using UnityEngine;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;
using MouseEnterEvent = UnityEngine.UIElements.MouseEnterEvent;

namespace Sydenor.UI.Screens
{
    /// <summary>
    /// Base MonoBehaviour for UI Toolkit screens, which builds the screen, overlays dialogs and a
    /// loading view, and shows an admin panel to admin users. Awake adds an input handler and, when
    /// a screen asset is set, a UIDocument, then calls Initialize. OnEnable builds the views
    /// (translation, tooltips, text field attachment), resolves services through IoC, subscribes to
    /// feature-flag messages and shows the admin panel if a logged-in user has the admin flag.
    /// OnDisable undoes this. Dialogs and the full-screen loader sit inside a modal background
    /// added to root, and hiding one removes that background. Update drives tooltips, the loader
    /// and global shortcuts, but skips the shortcuts while a TextField has focus.
    /// </summary>
    public class UIScreen : MonoBehaviour, IHandle<FeatureFlagManagerInitializedMessage>, IHandle<FeatureFlagChangedMessage>
    {
        protected static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        protected UIDocument document;
        protected VisualElement root;

        [SerializeField]
        protected VisualTreeAsset screenAsset;

        protected FullScreenLoading fullScreenLoading;

        private IEventAggregator messenger;
        private IFeatureFlagManager featureFlagManager;
        private ILoginManager loginManager;

        private VisualElement adminViewContainer;

        public ScreenInputHandler ScreenInput { get; private set; }
        /// <summary>
        /// Relies on Unity's overloaded equality, which reports a destroyed component as null even
        /// while the C# reference is still held.
        /// </summary>
        public bool IsDestroyed => this == null;
        /// <summary>
        /// The loader is shown exactly while this field is non-null; HideFullScreenLoading clears
        /// it.
        /// </summary>
        public bool IsFullScreenLoadingVisible => fullScreenLoading != null;

        private void Awake()
        {
            ScreenInput = gameObject.AddComponent<ScreenInputHandler>();
            ScreenInput.RepeatingKeysMonitor.AddRange(new List<KeyCode>{KeyCode.LeftArrow, KeyCode.RightArrow});

            // With no asset, document stays null and LoadViews leaves root unassigned.
            if (screenAsset != null)
            {
                document = gameObject.AddComponent<UIDocument>();
                document.panelSettings = UIManager.Instance.PanelSettings;
                document.visualTreeAsset = screenAsset;
            }

            // Runs once per component lifetime, after the document is attached and before the
            // first OnEnable.
            Initialize();
        }

        protected virtual void OnEnable()
        {
            // Views load before UpdateAdminView because InitAdminView adds its container to root.
            LoadViews();
            // TooltipHandler.Root is static, so the screen enabled most recently owns tooltip
            // placement.
            TooltipHandler.Root = root;

            // Services are resolved on the first enable only and kept across later disable/enable
            // cycles.
            if(messenger == null)
            {
                messenger = IoC.Get<IEventAggregator>();
            }

            if (featureFlagManager == null)
            {
                featureFlagManager = IoC.Get<IFeatureFlagManager>();
            }

            if (loginManager == null)
            {
                loginManager = IoC.Get<ILoginManager>();
            }

            // Handlers run on the UI thread, so UpdateAdminView can touch visual elements from
            // them.
            messenger.SubscribeBeginOnUIThread(this);
            UpdateAdminView();
        }

        protected virtual void OnDisable()
        {
            // The null-conditional covers a disable without any earlier subscription.
            messenger?.Unsubscribe(this);
            UnloadViews();
            // The admin container is dropped so the next OnEnable builds it again inside the
            // current root.
            UnloadAdminView();
        }

        protected virtual void Update()
        {
            TooltipHandler.Update();
            fullScreenLoading?.Update(Time.deltaTime);

            // Shortcuts are skipped while a TextField has focus, so typed keys don't trigger them.
            if (!AreKeysHandled())
            {
                GlobalKeyHandling();
            }
        }

        protected virtual void LoadViews()
        {
            if (document != null)
            {
                root = document.rootVisualElement;
            }

            AutomaticTranslation();
            TooltipCreation(root);
            BugfixApply(root);
        }

        protected virtual void UnloadViews()
        {
        }

        protected virtual void Initialize()
        {
        }

        public void ShowDialog(DialogBase dialog)
        {
            ShowDialog(dialog.Root);
            dialog.Focus();
        }

        public void HideDialog(DialogBase dialog)
        {
            HideDialog(dialog.Root);
        }

        public void ShowDialog(VisualElement dialog)
        {
            if (dialog == null)
            {
                return;
            }

            // Each dialog gets its own background, so stacked dialogs add one layer each to root.
            var background = AddModalBackground();
            background.Add(dialog);
        }

        public void HideDialog(VisualElement dialog)
        {
            if (dialog == null)
            {
                return;
            }

            // Removes the dialog's parent, the background added by ShowDialog, so the dialog must
            // still sit inside that background as a direct child of root.
            root.Remove(dialog.parent);
        }

        public void ShowFullScreenLoadingProgress(string progressLabel)
        {
            // A progress label is ignored when no loader is shown.
            if (fullScreenLoading == null)
            {
                return;
            }

            fullScreenLoading.SetProgress(progressLabel);
        }

        public void ShowFullScreenLoading(string customLabel = null)
        {
            // A second call while the loader is visible is ignored, including its custom label.
            if (fullScreenLoading != null)
            {
                return;
            }

            var fullScreenLoadingView = ScreensManager.FullScreenLoadingAsset.Instantiate();
            fullScreenLoading = new FullScreenLoading(fullScreenLoadingView);

            if (!string.IsNullOrEmpty(customLabel))
            {
                fullScreenLoading.SetLabel(customLabel);
            }

            var background = AddModalBackground();
            background.Add(fullScreenLoadingView);
        }

        public void HideFullScreenLoading()
        {
            if (fullScreenLoading == null)
            {
                return;
            }

            // Removes the background that wraps the loader view, as HideDialog does for dialogs.
            root.Remove(fullScreenLoading.Root.parent);
            fullScreenLoading = null;
        }

        private VisualElement AddModalBackground()
        {
            // Only the inner element named "Background" is added to root, not the whole
            // instantiated template; the caller puts its content inside it.
            var modal = ScreensManager.ModalBackgroundAsset.Instantiate()
                .Q<VisualElement>("Background");
            root.Add(modal);
            return modal;
        }

        protected void AutomaticTranslation()
        {
            AutomaticTranslation(root);
        }

        public static void AutomaticTranslation(VisualElement rootElement)
        {
            rootElement
                .Query<Label>()
                .Where(x => !string.IsNullOrEmpty(x.bindingPath))
                .ForEach(x =>
                {
                    // bindingPath is used as the translation key. Labels are upper-cased only with
                    // the "uppercase" class, while buttons are also upper-cased for "medium" or
                    // "large". For example, a button with class "large" whose translation is
                    // "Play" shows "PLAY".
                    var uppercase = x.ClassListContains("uppercase");
                    var translated = I18n.Ugc.Get(x.bindingPath);
                    x.text = uppercase ? translated.ToUpper() : translated;
                });

            rootElement
                .Query<Button>()
                .Where(x => !string.IsNullOrEmpty(x.bindingPath))
                .ForEach(x =>
                {
                    var uppercase = x.ClassListContains("uppercase") || x.ClassListContains("medium") || x.ClassListContains("large");
                    var translated = I18n.Ugc.Get(x.bindingPath);
                    x.text = uppercase ? translated.ToUpper() : translated;
                });
        }

        public static void TooltipCreation(VisualElement rootElement)
        {
            // The untyped Query matches every element. Each call registers another hover callback
            // on each element that has a tooltip.
            rootElement
                .Query()
                .Where(x => !string.IsNullOrEmpty(x.tooltip))
                .ForEach(x => x.RegisterCallback<MouseEnterEvent>(_ =>
                {
                    TooltipHandler.StartHover(x);
                }));
        }

        public static void BugfixApply(VisualElement rootElement)
        {
            rootElement
                .Query<TextField>()
                .ForEach(x => TextFieldBugfixAttachment.Attach(x));
        }

        protected virtual bool AreKeysHandled()
        {
            // Only TextField counts here. Other text inputs such as IntegerField are not caught,
            // unlike in IsTextInputFocused.
            var focusedTextInput = root.focusController.focusedElement;
            if (focusedTextInput == null)
            {
                return false;
            }

            if (focusedTextInput is TextField)
            {
                return true;
            }

            return false;
        }

        public AdminPanel AdminView { get; private set; }
        protected bool IsAdmin { get; private set; }

        protected virtual void GlobalKeyHandling()
        {
            var shortcut = ShortcutController.Instance;

            if (IsAdmin)
            {
                shortcut.CheckInput(ShortcutActionType.ToggleAdminPanel, ToggleAdminPanel, false);
            }
        }

        protected virtual void InitAdminView()
        {
            // A container still attached to a parent means the panel is already built, so repeated
            // flag messages don't add a second one.
            if (adminViewContainer?.parent != null)
            {
                return;
            }

            adminViewContainer = ScreensManager.AdminPanelAsset.CloneTree();
            // Ignore keeps the full-size container from taking clicks meant for the screen
            // beneath, while its children can still be picked.
            adminViewContainer.pickingMode = PickingMode.Ignore;
            root.Add(adminViewContainer);

            AdminView = adminViewContainer.Q<AdminPanel>("AdminPanel");
        }

        private void UnloadAdminView()
        {
            adminViewContainer?.RemoveFromHierarchy();
            adminViewContainer = null;
            AdminView = null;
        }

        private void UpdateAdminView()
        {
            // A logged-out user is never an admin, whatever the flag says.
            if (!loginManager.IsLogged)
            {
                IsAdmin = false;
                return;
            }

            IsAdmin = featureFlagManager.GetBool(FeatureFlag.SydenorUgcAdmin);
            if (IsAdmin)
            {
                InitAdminView();
            }
        }

        void IHandle<FeatureFlagManagerInitializedMessage>.Handle(FeatureFlagManagerInitializedMessage message)
        {
            UpdateAdminView();
        }

        void IHandle<FeatureFlagChangedMessage>.Handle(FeatureFlagChangedMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Changes to other flags don't affect the admin state.
            var isSydenorUgcAdminFlag = message.Flag.IsFeatureFlag(FeatureFlag.SydenorUgcAdmin);
            if (isSydenorUgcAdminFlag)
            {
                UpdateAdminView();
            }
        }

        private void ToggleAdminPanel()
        {
            // Both showing and hiding through the "active" class re-run Initialize and OnDisplay
            // with this screen. AdminView is set here because this path runs only when IsAdmin is
            // true, which built the view.
            adminViewContainer?.ToggleClass("active");
            AdminView.Screen = this;
            AdminView.Initialize();
            AdminView.OnDisplay();
        }

        public virtual void OnLoadingFinished()
        {
        }

        public bool IsTextInputFocused()
        {
            var focusedTextInput = root?.panel?.focusController?.focusedElement;
            if (focusedTextInput == null)
            {
                return false;
            }
            // Walks up the base types, so any subclass of a closed TextInputBaseField<T> counts;
            // TextField matches through TextInputBaseField<string>.
            for (var type = focusedTextInput.GetType(); type != null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(TextInputBaseField<>))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
