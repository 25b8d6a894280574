/*
 * Pointer manipulator for a distance ruler. A right-button drag or a horizontal wheel pans the
 * ruler, and a vertical wheel zooms it around the distance under the pointer.
 */
using Sydenor.UI.Elements.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.Timeline
{
    public class TimelineDistanceManipulator : AdvancedCapturingPointerManipulator
    {
        TimelineDistanceRuler ruler;

        public TimelineDistanceManipulator(TimelineDistanceRuler ruler)
        {
            this.ruler = ruler;
            OnDrag += OnDragged;
            OnWheel += OnWheelMoved;
        }

        void OnDragged(Vector2 pos, Vector2 delta, MouseButton button)
        {
            // Drags with any other mouse button are ignored here.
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
                // The pointer's local x is converted into a ruler distance, so the point under the
                // pointer stays put while zooming.
                var cursorDistance = ruler.DistanceFromLocalPosition(pos.x);
                ruler.Zoom((float)cursorDistance, zoomIn);
            }

            if (movement.x != 0)
            {
                // The scale and sign match the locking manipulator: a movement.x of 1 pans by
                // -300.
                ruler.Pan(-movement.x * 300);
            }
        }
    }
}
