/*
 * Lets a panel be dragged around its parent by a handle element, keeping it inside the parent and
 * persisting its position per panel id. Dragging moves the panel by the pointer delta and clamps
 * it. Releasing the handle saves the top-left corner to the app settings. On construction, a saved
 * position for this id is read back and re-applied through the same clamping.
 */
using Sydenor.Backend.Settings;
using Sydenor.UI.Elements.Utils;
using SydenorLib.AR;
using SydenorLib.UI;
using UnityEngine;
using UnityEngine.UIElements;
using AppSettingsManager = Sydenor.Backend.Settings.AppSettingsManager;

namespace Sydenor.UI.Screens.Common
{
    public class FloatingPanelController
    {
        private readonly VisualElement root;
        private readonly FloatingPanelId id;
        public Insets Padding { get; set; }
        private readonly AppSettingsManager settingsManager;

        public FloatingPanelController(VisualElement root, VisualElement handle, FloatingPanelId id)
        {
            this.root = root;
            this.id = id;
            handle.AddManipulator(new BaseCapturingPointerManipulator
            {
                OnDrag = OnDrag,
                OnDragEnd = OnDragEnd,
            });
            
            // The constructor fails at once if the settings manager cannot be resolved, instead of
            // failing later on the first load or save.
            settingsManager = Caliburn.Micro.IoC.Get<Sydenor.Backend.Settings.AppSettingsManager>() 
                              ?? throw new System.InvalidOperationException("AppSettingsManager cannot be initialized.");
            var savedPosition = LoadPosition();
            if (savedPosition.HasValue)
            {
                SetSafePosition(savedPosition.Value);
            }
        }

        private Vector2? LoadPosition()
        {
            var data = settingsManager.Load();
            var map = data.FloatingPanelsPosition;
            
            if (map != null &&
                map.TryGetValue(id, out var vectorData))
            {
                // A stored entry can itself be null, so this returns null and the panel keeps its
                // layout-defined position.
                return vectorData?.ToUnityVector();
            }

            return null;
        }
        
        private void SavePosition(Vector2? position)
        {
            settingsManager.Save(s =>
            {
                // Passing null writes a null entry for this id, and LoadPosition then treats it as
                // having no saved position.
                s.FloatingPanelsPosition[id] = position is not null ? new Vector2Data(position.Value) : null;
            });
        }
        
        private void OnDrag(Vector2 pos, Vector2 delta)
        {
            // The new position is the panel's current resolved left/top plus the delta, not the
            // absolute pointer position, so the grab offset inside the handle is kept.
            SetSafePosition(new Vector2(root.resolvedStyle.left + delta.x, root.resolvedStyle.top + delta.y));
        }

        private void OnDragEnd(Vector2 pos)
        {
            SavePosition(new Vector2(root.resolvedStyle.left, root.resolvedStyle.top));
        }

        private void SetSafePosition(Vector2 position)
        {
            // The rect spans the allowed top-left corners. For example, with parent width 1000,
            // panel width 200, Padding.left 20 and leftRight 40, x is clamped to 20..780, which
            // leaves 20 on the right.
            var safeArea = new Rect(Padding.left, Padding.top, 
                root.parent.resolvedStyle.width - root.resolvedStyle.width - Padding.leftRight,
                root.parent.resolvedStyle.height - root.resolvedStyle.height - Padding.topBottom);
            root.style.top = Mathf.Clamp(position.y, safeArea.yMin, safeArea.yMax);
            root.style.left = Mathf.Clamp(position.x, safeArea.xMin, safeArea.xMax);
            // Right and bottom are cleared so that only the clamped left/top values place the
            // panel.
            root.style.right = Length.None();
            root.style.bottom = Length.None();
        }
    }
}
