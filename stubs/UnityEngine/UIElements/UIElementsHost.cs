// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. What the host (the Player) calls to run and drive the UI.
//
// Registration: Init() registers the Resources loaders (VisualTreeAsset <- RootPath/path.uxml,
// StyleSheet <- path.uss, ThemeStyleSheet <- path.tss, both read by StyleSheet.Load) and hooks Update into
// EngineHost.BeforeUpdate. It runs by itself when this assembly is loaded (module initializer) and may be
// called again (no effect).
// Each frame Update runs the schedule items, then walks every panel: sends GeometryChangedEvent to elements
// whose layout changed (or that have just joined), and calls generateVisualContent where a repaint is due.
//
// Input (positions in panel pixels, origin top-left, 1920x1080):
//  * Click(element[, local point]) - pointer move (enter/leave), PointerDown+MouseDown (focus moves to the
//    first focusable element up from the target), PointerUp+MouseUp, then ClickEvent. The target is the
//    topmost element at that point if it lies inside `element`, otherwise `element` itself. A Button's
//    clicked runs from the ClickEvent (see Clickable).
//  * Type(element, text) - focuses the field and sets its value as typing would (ChangeEvent if it changes);
//    works on TextField/FloatField/IntegerField, Toggle ("true"/"false"), Slider, or the first such field
//    inside `element`.
//  * Key(keyCode, modifiers, character) - KeyDownEvent then KeyUpEvent to the focused element (for a text
//    field its inner text element; they bubble to the field), or to the top panel's root if none.
//    Legacy Input (Input.GetKeyDown) is separate: set it with EngineHost.SetKey.
//  * PointerMove/PointerDown/PointerUp for drags; while an element holds the mouse capture it gets them.
// Visibility for `show`, `click`, `hover` and `type`: IsShown(element) (display resolved as resolvedStyle does:
// inline style, else style sheets).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    public static class UIElementsHost
    {
        private static bool initialized;
        private static VisualElement hovered;
        private static VisualElement pressed;
        private static Vector2 pointer;

        public static Vector2 PanelSize => VisualElement.PanelSize;

        // Milliseconds of engine time (Time.unscaledTime), the clock of schedule items.
        public static long NowMs => (long)(Time.unscaledTime * 1000.0);

        [ModuleInitializer]
        internal static void AutoInit()
        {
            Init();
        }

        public static void Init()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            Resources.RegisterLoader(typeof(VisualTreeAsset), path => LoadFile(path, ".uxml", VisualTreeAsset.LoadFromFile));
            Resources.RegisterLoader(typeof(StyleSheet), path => LoadFile(path, ".uss", StyleSheet.Load<StyleSheet>));
            Resources.RegisterLoader(typeof(ThemeStyleSheet), path => LoadFile(path, ".tss", StyleSheet.Load<ThemeStyleSheet>));
            EngineHost.BeforeUpdate += Update;
        }

        private static Object LoadFile(string path, string extension, Func<string, Object> load)
        {
            var file = Path.Combine(Resources.RootPath, path + extension);
            return File.Exists(file) ? load(file) : null;
        }

        public static void Update()
        {
            var now = NowMs;
            foreach (var item in ScheduledItem.Active.ToList())
            {
                if (item.isActive)
                {
                    try
                    {
                        item.Tick(now);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            foreach (var panel in Panel.All.ToList())
            {
                Walk(panel.visualTree, new Rect(0f, 0f, PanelSize.x, PanelSize.y));
            }
        }

        private static void Walk(VisualElement e, Rect rect)
        {
            if (e.resolvedStyle.display == DisplayStyle.None)
            {
                e.lastGeometry = null;
                return;
            }
            if (e.lastGeometry != rect)
            {
                var old = e.lastGeometry ?? new Rect(0f, 0f, 0f, 0f);
                e.lastGeometry = rect;
                e.repaintDirty = true;
                if (e.HasCallbacks(typeof(GeometryChangedEvent)))
                {
                    Guard(() => e.SendEvent(new GeometryChangedEvent { oldRect = old, newRect = rect }));
                }
            }
            if (e.repaintDirty && e.generateVisualContent != null)
            {
                e.repaintDirty = false;
                Guard(() => e.generateVisualContent(new MeshGenerationContext(e)));
            }
            var size = new Vector2(rect.width, rect.height);
            foreach (var child in e.hierarchyChildren.ToList())
            {
                if (child.parent == e)
                {
                    Walk(child, child.LocalRect(size));
                }
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        // In a panel, not hidden by display: none or visibility: hidden on itself or an ancestor.
        public static bool IsShown(VisualElement element)
        {
            if (element?.panel == null || !element.IsVisibleInHierarchy)
            {
                return false;
            }
            for (var e = element; e != null; e = e.parent)
            {
                if (e.resolvedStyle.display == DisplayStyle.None)
                {
                    return false;
                }
            }
            return true;
        }

        // ---- pointer ----

        public static bool Click(VisualElement element, Vector2? localPoint = null, int button = 0, EventModifiers modifiers = EventModifiers.None)
        {
            var panel = element?.panel;
            if (panel == null)
            {
                return false;
            }
            var wb = element.worldBound;
            var point = localPoint.HasValue ? new Vector2(wb.x + localPoint.Value.x, wb.y + localPoint.Value.y) : wb.center;
            var picked = panel.Pick(point);
            var target = picked != null && element.Contains(picked) ? picked : element;
            PointerMove(panel, point, target);
            PointerDown(panel, point, button, modifiers, target);
            PointerUp(panel, point, button, modifiers, target);
            return element.enabledInHierarchy;
        }

        public static void PointerMove(IPanel panel, Vector2 position, VisualElement target = null)
        {
            var delta = new Vector3(position.x - pointer.x, position.y - pointer.y, 0f);
            pointer = position;
            var under = target ?? panel.Pick(position) ?? panel.visualTree;
            UpdateHover(under, position);
            var to = MouseCaptureController.captured as VisualElement ?? under;
            to.SendEvent(new PointerMoveEvent { position = position, deltaPosition = delta, button = -1 });
        }

        public static void PointerDown(IPanel panel, Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None, VisualElement target = null)
        {
            pointer = position;
            var under = target ?? panel.Pick(position) ?? panel.visualTree;
            var captured = MouseCaptureController.captured as VisualElement;
            var to = captured ?? under;
            to.SendEvent(new PointerDownEvent { position = position, button = button, clickCount = 1, modifiers = modifiers });
            to.SendEvent(new MouseDownEvent { mousePosition = position, button = button, clickCount = 1, modifiers = modifiers });
            pressed = under;
            if (captured == null)
            {
                var focusTarget = under;
                while (focusTarget != null && !(focusTarget.focusable && focusTarget.enabledInHierarchy))
                {
                    focusTarget = focusTarget.parent;
                }
                if (focusTarget != null)
                {
                    focusTarget.Focus();
                }
                else
                {
                    panel.focusController.SwitchFocus(null);
                }
            }
        }

        public static void PointerUp(IPanel panel, Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None, VisualElement target = null)
        {
            pointer = position;
            var under = target ?? panel.Pick(position) ?? panel.visualTree;
            var to = MouseCaptureController.captured as VisualElement ?? under;
            to.SendEvent(new PointerUpEvent { position = position, button = button, clickCount = 1, modifiers = modifiers });
            to.SendEvent(new MouseUpEvent { mousePosition = position, button = button, clickCount = 1, modifiers = modifiers });
            if (pressed != null && pressed == under && under.panel != null)
            {
                under.SendEvent(new ClickEvent { position = position, button = button, clickCount = 1, modifiers = modifiers });
            }
            pressed = null;
        }

        private static void UpdateHover(VisualElement under, Vector2 position)
        {
            var oldChain = Chain(hovered);
            var newChain = Chain(under);
            hovered = under;
            foreach (var e in oldChain.Where(e => !newChain.Contains(e) && e.panel != null))
            {
                e.SendEvent(new PointerLeaveEvent { position = position, button = -1 });
                e.SendEvent(new MouseLeaveEvent { mousePosition = position, button = -1 });
            }
            foreach (var e in Enumerable.Reverse(newChain).Where(e => !oldChain.Contains(e)))
            {
                e.SendEvent(new PointerEnterEvent { position = position, button = -1 });
                e.SendEvent(new MouseEnterEvent { mousePosition = position, button = -1 });
            }
        }

        private static List<VisualElement> Chain(VisualElement e)
        {
            var chain = new List<VisualElement>();
            for (; e != null; e = e.parent)
            {
                chain.Add(e);
            }
            return chain;
        }

        // ---- keyboard and typing ----

        public static void Key(KeyCode keyCode, EventModifiers modifiers = EventModifiers.None, char character = '\0')
        {
            var panel = Panel.All.FirstOrDefault(p => p.focusController.leaf != null)
                        ?? (UIDocument.Active.LastOrDefault()?.panel as Panel) ?? Panel.All.LastOrDefault();
            if (panel == null)
            {
                return;
            }
            var target = panel.focusController.leaf as VisualElement ?? panel.visualTree;
            target.SendEvent(new KeyDownEvent { keyCode = keyCode, character = character, modifiers = modifiers });
            target.SendEvent(new KeyUpEvent { keyCode = keyCode, character = character, modifiers = modifiers });
        }

        public static bool Type(VisualElement element, string text)
        {
            var field = element?.Query<VisualElement>().Where(e => e is ITypeable || e is Toggle || e is Slider).First();
            if (field == null || !field.enabledInHierarchy)
            {
                return false;
            }
            field.Focus();
            switch (field)
            {
                case ITypeable typeable:
                    typeable.TypeText(text);
                    return true;
                case Toggle toggle:
                    toggle.value = bool.Parse(text);
                    return true;
                case Slider slider:
                    slider.value = float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return true;
            }
            return false;
        }
    }
}
