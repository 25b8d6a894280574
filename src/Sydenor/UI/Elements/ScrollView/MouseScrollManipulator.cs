/*
 * Lets a ScrollView scroll by dragging with the left mouse button as well as by the mouse wheel. A
 * press that passes the activation filter captures the mouse and starts a drag, pointer moves
 * during the drag shift the scroll offset, and the matching release frees the capture.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.ScrollView
{
    public class MouseScrollManipulator : PointerManipulator
    {
        public float ScrollSpeed { get; set; } = 10;

        readonly UnityEngine.UIElements.ScrollView scrollView;
        bool isManipulating;

        public MouseScrollManipulator(UnityEngine.UIElements.ScrollView scrollView)
        {
            this.scrollView = scrollView;
            // Only left-button presses and releases start or end a drag.
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<WheelEvent>(OnWheel);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<WheelEvent>(OnWheel);
        }

        private void ApplyOffset(Vector2 offset)
        {
            // Subtracting the pointer delta makes the content follow the pointer: dragging 5 px
            // down lowers the vertical offset by 5.
            scrollView.scrollOffset -= offset;
        }

        private void OnPointerDown(PointerDownEvent e)
        {
            if (isManipulating)
            {
                // During a drag, further presses are stopped before any other handler sees them.
                e.StopImmediatePropagation();
                return;
            }
            if (CanStartManipulation(e))
            {
                isManipulating = true;
                MouseCaptureController.CaptureMouse(target);
                e.StopPropagation();
            }
        }

        private void OnPointerMove(PointerMoveEvent e)
        {
            if (!isManipulating)
            {
                return;
            }
            ApplyOffset(e.deltaPosition);
            e.StopPropagation();
        }

        private void OnPointerUp(PointerUpEvent e)
        {
            if (!isManipulating || !CanStopManipulation(e))
            {
                return;
            }
            MouseCaptureController.ReleaseMouse(target);
            isManipulating = false;
            e.StopPropagation();
        }

        private void OnWheel(WheelEvent evt)
        {
            // The two negations cancel, so a wheel delta of 1 adds ScrollSpeed, 10 by default, to
            // the offset; the wheel works whether or not a drag is active.
            ApplyOffset(evt.delta * -ScrollSpeed);
        }
    }
}
