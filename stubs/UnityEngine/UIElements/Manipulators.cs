// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. Manipulators and mouse/pointer capture. While an element holds the capture, the host's
// pointer and mouse events (UIElementsHost.PointerMove/Down/Up) go to it instead of the element
// under the pointer.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        private VisualElement currentTarget;

        public VisualElement target
        {
            get => currentTarget;
            set
            {
                if (currentTarget != null)
                {
                    UnregisterCallbacksFromTarget();
                }
                currentTarget = value;
                if (currentTarget != null)
                {
                    RegisterCallbacksOnTarget();
                }
            }
        }

        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public class ManipulatorActivationFilter : IEquatable<ManipulatorActivationFilter>
    {
        public MouseButton button { get; set; }

        public bool Equals(ManipulatorActivationFilter other)
        {
            return other != null && button == other.button;
        }

        public override bool Equals(object obj) { return Equals(obj as ManipulatorActivationFilter); }
        public override int GetHashCode() { return button.GetHashCode(); }
    }

    public abstract class MouseManipulator : Manipulator
    {
        private ManipulatorActivationFilter currentActivator;

        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();

        protected bool CanStartManipulation(IMouseEvent e)
        {
            return e != null && Start(e.button);
        }

        protected bool CanStopManipulation(IMouseEvent e)
        {
            return e != null && currentActivator != null && e.button == (int)currentActivator.button;
        }

        internal bool Start(int button)
        {
            foreach (var activator in activators)
            {
                if ((int)activator.button == button)
                {
                    currentActivator = activator;
                    return true;
                }
            }
            return false;
        }

        internal bool Stop(int button)
        {
            return currentActivator != null && button == (int)currentActivator.button && MouseCaptureController.captured == target;
        }
    }

    public abstract class PointerManipulator : MouseManipulator
    {
        protected bool CanStartManipulation(IPointerEvent e)
        {
            return e != null && Start(e.button);
        }

        protected bool CanStopManipulation(IPointerEvent e)
        {
            return e != null && Stop(e.button);
        }
    }

    // HOW TO CLICK: a Clickable acts on a ClickEvent (left button) that reaches its target, whether sent at
    // the target or at a descendant (it bubbles): `element.SendEvent(new ClickEvent())`, or
    // UIElementsHost.Click(element), which also sends the pointer and mouse down/up events first. Only the
    // innermost Clickable acts on one click. It does nothing while its target is disabled (the event is not
    // delivered then).
    public class Clickable : PointerManipulator
    {
        public Clickable(Action handler)
        {
            clicked += handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        public event Action clicked;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<ClickEvent>(OnClick);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<ClickEvent>(OnClick);
        }

        private void OnClick(ClickEvent e)
        {
            if (e.clickHandled || !CanStartManipulation(e))
            {
                return;
            }
            e.clickHandled = true;
            clicked?.Invoke();
        }
    }

    public static class MouseCaptureController
    {
        internal static IEventHandler captured;

        public static void CaptureMouse(this IEventHandler handler)
        {
            captured = handler;
        }

        public static void ReleaseMouse(this IEventHandler handler)
        {
            if (captured == handler)
            {
                captured = null;
            }
        }

        internal static void OnDetach(VisualElement element)
        {
            if (captured == element)
            {
                captured = null;
            }
        }
    }

    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null)
            {
                manipulator.target = ele;
            }
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == ele)
            {
                manipulator.target = null;
            }
        }

        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p)
        {
            var wb = ele.worldBound;
            return new Vector2(p.x + wb.x, p.y + wb.y);
        }

        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p)
        {
            var wb = ele.worldBound;
            return new Vector2(p.x - wb.x, p.y - wb.y);
        }
    }

    public static class RuntimePanelUtils
    {
        // Screen coordinates (origin bottom-left, as Input.mousePosition) to panel coordinates (origin top-left).
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            return new Vector2(screenPosition.x, VisualElement.PanelSize.y - screenPosition.y);
        }
    }
}
