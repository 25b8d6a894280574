/*
 * Turns a left-button drag on the target into one of two modes: a rectangle selection from the
 * press point, or, after StealDragTracking, a drag taken over from another manipulator. Each
 * update goes to OnRectSelection or OnStolenDrag. The drag end goes to the matching end callback,
 * after which the mode resets to rectangle selection.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Utils
{
    public class TimelineViewManipulator : BaseCapturingPointerManipulator
    {
        private Vector2 startPos;

        public Action<Vector2, Vector2, Vector2> OnRectSelection;
        public Action OnRectSelectionEnd;
        public Action<Vector2> OnStolenDrag;
        public Action OnStolenDragEnd;
        /// <summary>
        /// True from StealDragTracking until the next drag end.
        /// </summary>
        private bool stolenDrag;

        public TimelineViewManipulator() : base(MouseButton.LeftMouse)
        {
            OnDown += s => { startPos = s; };
            OnDrag += ParentDrag;
            OnDragEnd += _ =>
            {
                OnDragEndInternal();
            };
        }

        private void ParentDrag(Vector2 pos, Vector2 delta)
        {
            if (stolenDrag)
            {
                OnStolenDrag?.Invoke(pos);
            }
            else
            {
                OnRectSelection?.Invoke(startPos, pos, delta);
            }
        }

        private void OnDragEndInternal()
        {
            if (stolenDrag)
            {
                OnStolenDragEnd?.Invoke();
            }
            else
            {
                OnRectSelectionEnd?.Invoke();
            }
            stolenDrag = false;
        }

        /// <summary>
        /// Takes over a drag in progress: the old manipulator releases tracking, and this one
        /// captures the mouse on its target and starts already dragging from pos, so later moves
        /// arrive through OnStolenDrag.
        /// </summary>
        public void StealDragTracking(Vector2 pos, BaseCapturingPointerManipulator old)
        {
            old.LetGoOfTracking();

            MouseCaptureController.CaptureMouse(target);
            startPosition = pos;
            drag = true;
            stolenDrag = true;
            isManipulating = true;
        }
    }
}
