/*
 * Pointer callbacks for an AR control, with positions relative to the control and the mouse button
 * involved; drag also passes a relative delta.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.Backend.AR
{
    public interface IArControl
    {
        void OnClick(Vector2 relativePos, MouseButton button);
        void OnDoubleClick(Vector2 relativePos, MouseButton button);
        void OnDown(Vector2 relativePos, MouseButton button);
        void OnHover(Vector2 relativePos);
        void OnLeave();
        void OnDrag(Vector2 relativePos, Vector2 relativeDelta, MouseButton button);
        void OnDragEnd(Vector2 relativePos, MouseButton button);
    }
}
