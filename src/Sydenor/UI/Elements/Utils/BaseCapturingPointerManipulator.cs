/*
 * Tracks presses of one mouse button, chosen at construction, on the target element and reports
 * them through optional position-only callbacks. A matching down captures the mouse and records
 * its position. Moves then report drag deltas until the matching up releases capture and fires
 * click, double click or drag end, depending on whether the pointer went past the drag threshold.
 * Without a press, moves report hover, and leave and wheel events are forwarded when their
 * callbacks are set. LetGoOfTracking lets callers drop a press early, after which its up is
 * ignored.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Utils
{
    public class BaseCapturingPointerManipulator : Manipulator
    {
        /// <summary>
        /// Panel-coordinate distance a press may move and still count as a click. A move of 2 right
        /// and 2 down (about 2.83) stays below it; a move of 3 right and 2 down (about 3.61) does
        /// not.
        /// </summary>
        private const float DragThreshold = 3.0f;

        /// <summary>
        /// True from a matching down until its up or LetGoOfTracking. While set, leave events are
        /// ignored and further downs are swallowed.
        /// </summary>
        protected bool isManipulating = false;
        protected Vector2 startPosition;
        /// <summary>
        /// Set once the pointer passes DragThreshold during a press and reset on the next down. It
        /// decides between click and drag end on release.
        /// </summary>
        protected bool drag = false;
        private readonly MouseButton button;

        public BaseCapturingPointerManipulator(MouseButton captureButton = MouseButton.LeftMouse)
        {
            button = captureButton;
        }

        public Action<Vector2> OnDown { get; set; }
        public Action<Vector2> OnClick { get; set; }
        public Action<Vector2> OnDoubleClick { get; set; }
        public Action<Vector2> OnHover { get; set; }
        public Action<Vector2, Vector2> OnDrag { get; set; }
        public Action<Vector2> OnDragEnd { get; set; }

        public Action<Vector2> OnUp { get; set; }
        public Action OnLeave { get; set; }

        public Action<Vector2, Vector2> OnWheel { get; set; }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDownInternal);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMoveInternal);
            target.RegisterCallback<PointerUpEvent>(OnPointerUpInternal);
            target.RegisterCallback<PointerLeaveEvent>(OnPointerLeaveInternal);
            target.RegisterCallback<WheelEvent>(OnWheelInternal);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDownInternal);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMoveInternal);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUpInternal);
            target.UnregisterCallback<PointerLeaveEvent>(OnPointerLeaveInternal);
            target.UnregisterCallback<WheelEvent>(OnWheelInternal);
        }

        /// <summary>
        /// Any down that arrives during a press, of any button, is stopped immediately so no other
        /// handler sees it. Downs of other buttons while idle pass through untouched.
        /// </summary>
        private void OnPointerDownInternal(PointerDownEvent e)
        {
            if (isManipulating)
            {
                e.StopImmediatePropagation();
                return;
            }

            if (e.button != (int)button)
            {
                return;
            }

            if (OnDown is not null)
            {
                OnDown(e.localPosition);
                e.StopPropagation();
            }

            isManipulating = true;
            // Capture keeps moves and the up routed to the target even when the pointer leaves it.
            MouseCaptureController.CaptureMouse(target);
            startPosition = e.position;
            drag = false;
            e.StopPropagation();
        }

        /// <summary>
        /// OnDrag gets every move during a press, including moves before the threshold is crossed.
        /// The drag flag matters only on release.
        /// </summary>
        private void OnPointerMoveInternal(PointerMoveEvent e)
        {
            if (isManipulating && !drag)
            {
                if (((Vector2)e.position - startPosition).magnitude > DragThreshold)
                {
                    drag = true;
                }
            }

            if (isManipulating)
            {
                if (OnDrag is not null)
                {
                    OnDrag(e.localPosition, e.deltaPosition);
                    e.StopPropagation();
                }
            }
            else
            {
                if (OnHover is not null)
                {
                    OnHover(e.localPosition);
                    e.StopPropagation();
                }
            }
        }

        /// <summary>
        /// Ups while idle, including the one that follows LetGoOfTracking, and ups of other buttons
        /// are neither handled nor stopped.
        /// </summary>
        private void OnPointerUpInternal(PointerUpEvent e)
        {
            if (!isManipulating)
            {
                return;
            }

            if (e.button != (int)button)
            {
                return;
            }

            if (OnUp is not null)
            {
                OnUp(e.localPosition);
                e.StopPropagation();
            }

            MouseCaptureController.ReleaseMouse(target);
            isManipulating = false;

            if (!drag && OnClick is not null)
            {
                OnClick(e.localPosition);
            }

            // On an even clickCount, a short press fires OnDoubleClick right after OnClick, so a
            // double click reaches both callbacks.
            if (!drag && e.clickCount % 2 == 0 && OnDoubleClick is not null)
            {
                OnDoubleClick(e.localPosition);
            }

            if (drag && OnDragEnd != null)
            {
                OnDragEnd(e.localPosition);
            }

            e.StopPropagation();
        }
        
        /// <summary>
        /// Releases capture and ends the press without firing OnUp, click or drag end callbacks.
        /// Does nothing when no press is active.
        /// </summary>
        public void LetGoOfTracking()
        {
            if (!isManipulating)
            {
                return;
            }

            MouseCaptureController.ReleaseMouse(target);
            isManipulating = false;
        }
        
        /// <summary>
        /// Leaving during a press is ignored, so OnLeave reports exits only while idle.
        /// </summary>
        private void OnPointerLeaveInternal(PointerLeaveEvent e)
        {
            if (isManipulating)
            {
                return;
            }

            if (OnLeave is not null)
            {
                OnLeave();
                e.StopPropagation();
            }
        }

        private void OnWheelInternal(WheelEvent e)
        {
            if (OnWheel is not null)
            {
                OnWheel(e.localMousePosition, e.delta);
                e.StopPropagation();
            }
        }
    }
}
