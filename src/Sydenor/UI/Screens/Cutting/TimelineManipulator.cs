/*
 * Translates pointer input on the timeline into ruler actions through the drag, click and wheel
 * events it subscribes to in its constructor. A middle-button drag pans the ruler, and a left
 * click reports the frame under the pointer. Vertical wheel movement zooms around the frame under
 * the pointer, and horizontal wheel movement pans.
 */
using System;
using Sydenor.UI.Elements.Utils;
using Sydenor.UI.Screens.Cutting.Widgets;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Cutting
{
    public class TimelineManipulator : AdvancedCapturingPointerManipulator
    {
        private TimelineRuler ruler;

        /// <summary>
        /// Receives the frame under the pointer on a left click; while it is null, clicks change
        /// nothing.
        /// </summary>
        public Action<int> OnFrameSelected { get; set; }

        public TimelineManipulator(TimelineRuler ruler)
        {
            this.ruler = ruler;

            OnDrag += OnDragged;
            OnClick += OnClicked;
            OnWheel += OnWheelMoved;
        }

        private void OnDragged(Vector2 pos, Vector2 delta, MouseButton button)
        {
            if (button == MouseButton.MiddleMouse)
            {
                ruler.Pan(delta.x);
            }
        }

        private void OnClicked(Vector2 pos, MouseButton button)
        {
            if (button == MouseButton.LeftMouse)
            {
                OnFrameSelected?.Invoke(ruler.FrameFromLocalPosition(pos.x));
            }
        }

        private void OnWheelMoved(Vector2 pos, Vector2 movement)
        {
            if (movement.y != 0)
            {
                var zoomIn = movement.y > 0;
                // The frame under the pointer is the anchor the ruler zooms around.
                var frame = ruler.FrameFromLocalPosition(pos.x);
                ruler.Zoom(frame, zoomIn);
            }

            if (movement.x != 0)
            {
                // Horizontal scroll is negated and scaled by 300 before panning, so a movement.x
                // of 0.5 pans by -150.
                ruler.Pan(-movement.x * 300);
            }        
        }
    }
}
