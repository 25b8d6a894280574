/*
 * Simulates a left click on the UI Toolkit element under a position. It picks that element on the
 * root's panel and sends it a pointer-down, then a pointer-up, both built from one IMGUI Event.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.TextFields
{
    public static class ForceClickHelper
    {
        /// <summary>
        /// Force a click at a specific mouse position on a UIToolkit root
        /// </summary>
        public static void ForceClickAt(Vector2 mousePosition, VisualElement root)
        {
            var panel = root.panel;
            // Does nothing when the root has no panel or nothing lies under the position.
            if (panel == null) return;
            
            var hit = panel.Pick(mousePosition);
            if (hit == null) return;
            
            // This PointerEventData is not dispatched; it only supplies the values copied into the
            // Event below.
            var pointerEvent = new PointerEventData(EventSystem.current)
            {
                pointerId = 0,
                position = mousePosition,
                button = PointerEventData.InputButton.Left,
                clickCount = 1
            };
            
            var systemEvent = new Event
            {
                type = EventType.MouseDown,
                mousePosition = pointerEvent.position,
                button = (int)pointerEvent.button,
                clickCount = pointerEvent.clickCount
            };
            
            var pointerDown = PointerDownEvent.GetPooled(systemEvent);
            pointerDown.target = hit;
            
            hit.SendEvent(pointerDown);
            pointerDown.Dispose();
            
            // The same Event is reused with only its type switched, so the up keeps the down's
            // position, button and click count.
            systemEvent.type = EventType.MouseUp;
            var pointerUp = PointerUpEvent.GetPooled(systemEvent);
            pointerUp.target = hit;
            
            hit.SendEvent(pointerUp);
            pointerUp.Dispose();
        }
    }
}
