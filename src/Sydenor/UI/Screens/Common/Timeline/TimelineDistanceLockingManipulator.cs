/*
 * Pointer manipulator for a distance ruler. A right-button drag or a horizontal wheel pans the
 * ruler, and a vertical wheel zooms it around a distance supplied by a callback, such as the
 * timeline cursor, rather than the spot under the pointer.
 */
using System;
using Sydenor.UI.Elements.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.Timeline
{
    public class TimelineDistanceLockingManipulator : AdvancedCapturingPointerManipulator
    {
        TimelineDistanceRuler ruler;
        private Func<float> currentDistance;

        public TimelineDistanceLockingManipulator(TimelineDistanceRuler ruler, Func<float> currentDistance)
        {
            this.ruler = ruler;
            this.currentDistance = currentDistance;
            OnDrag += OnDragged;
            OnWheel += OnWheelMoved;
        }

        void OnDragged(Vector2 pos, Vector2 delta, MouseButton button)
        {
            if (button == MouseButton.RightMouse)
            {
                ruler.Pan(delta.x);
            }
        }

        void OnWheelMoved(Vector2 pos, Vector2 movement)
        {
            if (movement.y != 0)
            {
                var zoomIn = movement.y > 0;
                // The zoom anchor is read when the event arrives, so the ruler stays locked on
                // wherever that distance currently is.
                var cursorDistance = currentDistance();
                ruler.Zoom((float)cursorDistance, zoomIn);
            }
            if (movement.x != 0)
            {
                // Horizontal wheel movement is scaled by 300 with the sign flipped: a movement.x
                // of 1 pans by -300.
                ruler.Pan(-movement.x * 300);
            }
        }
    }
}
