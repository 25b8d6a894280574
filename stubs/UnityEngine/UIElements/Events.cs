// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. Events and their dispatch: a sent event first trickles down from the panel root to the
// target's parent (callbacks registered with TrickleDown.TrickleDown), then runs the target's callbacks
// (both kinds), then bubbles up from the parent to the root (NoTrickleDown callbacks), as Unity does.
// StopPropagation ends the walk after the current element; StopImmediatePropagation at once. Dispatch is
// synchronous. Pointer, mouse, click and key events are not delivered to a disabled target.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }

        internal virtual bool Bubbles => true;
        internal virtual bool TricklesDown => true;
        internal virtual bool IsInput => false;

        // Set once a Clickable has acted on this click, so that Clickables of ancestors do not act too.
        internal bool clickHandled;

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public virtual void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Each call builds a new event here, whereas Unity takes one from a pool; Dispose likewise
        /// does nothing here instead of returning the event to that pool.
        /// </summary>
        public static T GetPooled()
        {
            return new T();
        }
    }

    internal static class EventDispatch
    {
        internal static void Dispatch(EventBase e, VisualElement target)
        {
            if (target == null || (e.IsInput && !target.enabledInHierarchy))
            {
                return;
            }
            e.target ??= target;
            var path = new List<VisualElement>();
            for (var p = target.parent; p != null; p = p.parent)
            {
                path.Add(p);
            }
            if (e.TricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (var i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
                {
                    path[i].InvokeCallbacks(e, TrickleDown.TrickleDown);
                }
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                target.InvokeCallbacks(e, TrickleDown.TrickleDown);
                if (!e.isImmediatePropagationStopped)
                {
                    target.InvokeCallbacks(e, TrickleDown.NoTrickleDown);
                }
            }
            if (e.Bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (var i = 0; i < path.Count && !e.isPropagationStopped; i++)
                {
                    path[i].InvokeCallbacks(e, TrickleDown.NoTrickleDown);
                }
            }
            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
        }
    }

    public interface IChangeEvent
    {
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            return new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
        }
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        int clickCount { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        EventModifiers modifiers { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        // Panel coordinates (origin top-left).
        public Vector3 position { get; set; }
        public Vector3 deltaPosition { get; set; }
        public EventModifiers modifiers { get; set; }
        /// <summary>
        /// The local position only subtracts the origin of the current target's worldBound, so any
        /// scale or rotation on the element is ignored, unlike Unity, which maps the point through
        /// the element's world transform.
        /// </summary>
        public Vector3 localPosition => Local.ToLocal(position, currentTarget);
        internal override bool IsInput => true;

        /// <summary>
        /// Only the position, button and click count are copied from the Event; modifiers and
        /// deltaPosition stay at their defaults here, whereas Unity copies these from the Event as
        /// well.
        /// </summary>
        public static T GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            e.position = systemEvent.mousePosition;
            e.button = systemEvent.button;
            e.clickCount = systemEvent.clickCount;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Bubbles => false;
    }

    public interface IMouseEvent
    {
        int button { get; }
        int clickCount { get; }
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        EventModifiers modifiers { get; }
    }

    public abstract class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 mousePosition { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 localMousePosition => Local.ToLocal(mousePosition, currentTarget);
        internal override bool IsInput => true;
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        internal override bool Bubbles => false;
    }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
    }

    public interface IKeyboardEvent
    {
        KeyCode keyCode { get; }
        char character { get; }
        EventModifiers modifiers { get; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T>, IKeyboardEvent where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        internal override bool IsInput => true;
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    // Sent to an element (no trickle, no bubble) once it is laid out after joining a panel, and whenever its
    // layout rect changes afterwards (checked every frame).
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    internal static class Local
    {
        internal static Vector2 ToLocal(Vector2 world, IEventHandler handler)
        {
            if (handler is VisualElement ve)
            {
                var wb = ve.worldBound;
                return new Vector2(world.x - wb.x, world.y - wb.y);
            }
            return world;
        }

        internal static Vector3 ToLocal(Vector3 world, IEventHandler handler)
        {
            var local = ToLocal(new Vector2(world.x, world.y), handler);
            return new Vector3(local.x, local.y, world.z);
        }
    }
}
