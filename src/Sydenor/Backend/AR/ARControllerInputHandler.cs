/*
 * Tracks pointer manipulation over an AR view and passes each input event on to optional
 * callbacks. OnHover, OnDrag, OnDragEnd and OnLeave update State and the cursor fields, and set
 * NeedsManipulationUpdate. OnClick, OnDoubleClick and OnDown only forward to their callbacks and
 * leave the state alone. A drag sequence is marked by State: the first OnDrag while not Dragging
 * raises the drag start event, and OnDragEnd or OnLeave return State to None.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.Backend.AR
{
    public class ARControllerInputHandler : IArControl
    {
        public enum ManipulationState
        {
            None,
            Hovering,
            Dragging
        }

        public ManipulationState State;
        /// <summary>
        /// Every state-changing handler sets this to true, and no code here sets it back to false,
        /// so whoever reads the state must reset it.
        /// </summary>
        public bool NeedsManipulationUpdate;

        /// <summary>
        /// These stay null until hover or drag supplies them, and OnLeave nulls all three.
        /// </summary>
        public Vector2? CursorPosition;
        public Vector2? CursorDelta;
        public MouseButton? MouseButton;

        public Action<Vector2, MouseButton> OnClickAction;
        public Action<Vector2, MouseButton> OnDoubleClickAction;
        public Action<Vector2, MouseButton> OnDownAction;
        public Action<Vector2> OnHoverAction;

        public Action<Vector2, Vector2, MouseButton> OnDragAction;
        /// <summary>
        /// These two are events, so outside code can only subscribe or unsubscribe; the other
        /// callbacks are plain delegate fields that any caller can overwrite or clear.
        /// </summary>
        public event Action<Vector2, MouseButton> OnDragStartAction;
        public event Action<Vector2, MouseButton> OnDragEndAction;
        public Action OnLeaveAction;

        /// <param name="relativePos"></param>
        public void OnHover(Vector2 relativePos)
        {
            State = ManipulationState.Hovering;
            NeedsManipulationUpdate = true;
            CursorPosition = relativePos;
            OnHoverAction?.Invoke(relativePos);
        }

        public void OnLeave()
        {
            State = ManipulationState.None;
            NeedsManipulationUpdate = true;
            CursorPosition = null;
            CursorDelta = null;
            MouseButton = null;
            OnLeaveAction?.Invoke();
        }

        /// <param name="relativePos"></param>
        /// <param name="relativeDelta"></param>
        /// <param name="button"></param>
        public void OnDrag(Vector2 relativePos, Vector2 relativeDelta, MouseButton button)
        {
            // Drag start fires only when State is not already Dragging; a hover arriving mid-drag
            // sets Hovering, so the next OnDrag raises drag start again.
            if (State != ManipulationState.Dragging)
            {
                OnDragStartAction?.Invoke(relativePos, button);
            }

            State = ManipulationState.Dragging;
            NeedsManipulationUpdate = true;
            CursorPosition = relativePos;
            CursorDelta = relativeDelta;
            MouseButton = button;
            OnDragAction?.Invoke(relativePos, relativeDelta, button);
        }

        /// <param name="relativePos"></param>
        /// <param name="button"></param>
        public void OnDragEnd(Vector2 relativePos, MouseButton button)
        {
            // CursorPosition is kept here, unlike in OnLeave, so the last drag position stays
            // readable after the drag ends.
            State = ManipulationState.None;
            NeedsManipulationUpdate = true;
            CursorDelta = null;
            MouseButton = null;
            OnDragEndAction?.Invoke(relativePos, button);
        }

        /// <param name="relativePos"></param>
        /// <param name="button"></param>
        public void OnClick(Vector2 relativePos, MouseButton button)
        {
            OnClickAction?.Invoke(relativePos, button);
        }

        /// <param name="relativePos"></param>
        /// <param name="button"></param>
        public void OnDoubleClick(Vector2 relativePos, MouseButton button)
        {
            OnDoubleClickAction?.Invoke(relativePos, button);
        }

        /// <param name="relativePos"></param>
        /// <param name="button"></param>
        public void OnDown(Vector2 relativePos, MouseButton button)
        {
            OnDownAction?.Invoke(relativePos, button);
        }
    }
}
