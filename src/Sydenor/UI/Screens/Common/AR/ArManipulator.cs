/*
 * Forwards pointer events from the capturing manipulator to an AR control in normalized
 * coordinates. The constructor subscribes one handler per event, and each handler converts
 * element-local pixel values to fractions of the target element's resolved size before calling the
 * matching control method.
 */
using Sydenor.UI.Elements.Utils;
using Sydenor.Backend.AR;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.AR
{
    public class ArManipulator : AdvancedCapturingPointerManipulator
    {
            private IArControl control;


        public ArManipulator(IArControl control)
        {
            this.control = control;

            OnClick += (pos, button) => { control.OnClick(ToRelativePos(pos), button); };
            OnDoubleClick += (pos, button) => { control.OnDoubleClick(ToRelativePos(pos), button); };
            OnDrag += (pos, delta, button) => { control.OnDrag(ToRelativePos(pos), ToRelativeDelta(delta), button); };
            OnDragEnd += (pos, button) => { control.OnDragEnd(ToRelativePos(pos), button); };
            OnHover += (pos) => { control.OnHover(ToRelativePos(pos)); };
            OnDown += (pos, button) => { control.OnDown(ToRelativePos(pos), button); };
            OnLeave += () => { control.OnLeave(); };
        }

        private Vector2 ToRelativePos(Vector2 localPos)
        {
            // Returns (0,0) when the manipulator is not attached to an element, because there is
            // no size to divide by.
            if (target == null) return default;
            // The y axis is flipped so that 0 is the bottom edge. For example, on a 200×100
            // element, local (50, 25) becomes (0.25, 0.75).
            return new Vector2((localPos.x / target.resolvedStyle.width), 1 - (localPos.y / target.resolvedStyle.height));
        }

        private Vector2 ToRelativeDelta(Vector2 localPos)
        {
            if (target == null) return default;
            // A delta only negates y and has no 1− offset, since a difference needs no origin
            // shift. A 10 px downward drag on a 100 px high element gives -0.1.
            return new Vector2(localPos.x / target.resolvedStyle.width, -(localPos.y / target.resolvedStyle.height));
        }


    }
}
