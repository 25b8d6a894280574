/*
 * Turns the target element's pointer and wheel events into optional callbacks that also report the
 * mouse button, tracking one press at a time from down to up. A down captures the mouse and
 * records the start position. Moves then report drag deltas. The matching up releases capture and
 * fires click, double click or drag end, depending on whether the pointer passed the drag
 * threshold. Moves with no press report hover, and leave and wheel events are forwarded when their
 * callbacks are set. Events are stopped from propagating wherever a callback handled them.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Utils
{
    public class AdvancedCapturingPointerManipulator : Manipulator
    {
        /// <summary>
        /// Distance in panel coordinates the pointer must travel from the press position before the
        /// press counts as a drag. For a press at (10,10), a move to (12,12) is about 2.83 away and
        /// stays a click, while (13,12) is about 3.61 and becomes a drag.
        /// </summary>
        const float DragThreshold = 3.0f;

        public bool IsManipulating { get; private set; } = false;
        public bool IsDragging { get; private set; } = false;
        /// <summary>
        /// Button that started the current press. Only an up of this button ends the press, and the
        /// drag, click and drag end callbacks report it rather than the event's own button.
        /// </summary>
        MouseButton manipulatingButton = MouseButton.LeftMouse;
        /// <summary>
        /// Stored from e.position rather than localPosition, so it is compared with later
        /// e.position values in the same coordinate space.
        /// </summary>
        Vector2 startPosition;

        public Action<Vector2, MouseButton> OnDown { get; set; }
        public Action<Vector2, MouseButton> OnClick { get; set; }
        public Action<Vector2, MouseButton> OnDoubleClick { get; set; }
        public Action<Vector2> OnHover { get; set; }
        public Action<Vector2, Vector2, MouseButton> OnDrag { get; set; }
        public Action<Vector2, MouseButton> OnDragEnd { get; set; }

        public Action<Vector2, MouseButton> OnUp { get; set; }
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
        /// OnDown fires for every press, including extra buttons pressed while another press is
        /// tracked. Those extra presses are then stopped immediately and change neither the tracked
        /// button nor the start position.
        /// </summary>
        private void OnPointerDownInternal(PointerDownEvent e)
        {
            if (OnDown is not null)
            {
                OnDown(e.localPosition, (MouseButton)e.button);
                e.StopPropagation();
            }

            if (IsManipulating)
            {
                e.StopImmediatePropagation();
                return;
            }

            IsManipulating = true;
            manipulatingButton = (MouseButton)e.button;
            // Capture keeps move and up events coming to the target after the pointer leaves its
            // bounds. The leave handler counts on this by ignoring leaves during a press.
            MouseCaptureController.CaptureMouse(target);

            startPosition = e.position;
            IsDragging = false;

            e.StopPropagation();
        }

        /// <summary>
        /// While a press is tracked, OnDrag receives every move with its delta, even before the
        /// threshold is passed. IsDragging only decides what the up handler fires.
        /// </summary>
        private void OnPointerMoveInternal(PointerMoveEvent e)
        {
            if (IsManipulating && !IsDragging)
            {
                if (((Vector2)e.position - startPosition).magnitude > DragThreshold)
                {
                    IsDragging = true;
                }
            }

            if (IsManipulating)
            {
                if (OnDrag is not null)
                {
                    OnDrag(e.localPosition, e.deltaPosition, manipulatingButton);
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
        /// An up of a different button still reaches OnUp but leaves the press and the capture in
        /// place.
        /// </summary>
        private void OnPointerUpInternal(PointerUpEvent e)
        {
            if (!IsManipulating)
            {
                return;
            }

            if (OnUp is not null)
            {
                OnUp(e.localPosition, (MouseButton)e.button);
                e.StopPropagation();
            }

            if (e.button != (int)manipulatingButton)
            {
                return;
            }

            MouseCaptureController.ReleaseMouse(target);
            IsManipulating = false;

            // A release within the threshold fires OnClick. When clickCount is even (2, 4, ...),
            // OnDoubleClick fires as well, right after OnClick on the same up.
            if (!IsDragging && OnClick is not null)
            {
                OnClick(e.localPosition, manipulatingButton);
            }

            if (!IsDragging && e.clickCount % 2 == 0 && OnDoubleClick is not null)
            {
                OnDoubleClick(e.localPosition, manipulatingButton);
            }

            // A press that became a drag ends with OnDragEnd instead of any click callback.
            if (IsDragging && OnDragEnd is not null)
            {
                OnDragEnd(e.localPosition, manipulatingButton);
            }

            e.StopPropagation();
        }

        /// <summary>
        /// Leaves during a press are ignored, so OnLeave only reports the pointer exiting while no
        /// button is tracked.
        /// </summary>
        private void OnPointerLeaveInternal(PointerLeaveEvent e)
        {
            if (IsManipulating)
            {
                return;
            }

            if (OnLeave is not null)
            {
                OnLeave();
                e.StopPropagation();
            }
        }

        /// <summary>
        /// Wheel events are forwarded whether or not a press is tracked.
        /// </summary>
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
