/*
 * Small helpers for showing, hiding, toggling classes, removing children, setting picking and
 * querying on VisualElements.
 */
using System.Runtime.CompilerServices;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Utils
{
    public static class VisualElementExtensions
    {
        public static void SetDisplay(this VisualElement thiz, bool value)
        {
            thiz.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public static bool GetDisplay(this VisualElement thiz)
        {
            // Compares only the inline style, so display set by a style sheet is not seen here.
            return thiz.style.display == DisplayStyle.Flex;
        }

        public static void SetClass(this VisualElement thiz, string className, bool value)
        {
            if (value)
            {
                thiz.AddToClassList(className);
            }
            else
            {
                thiz.RemoveFromClassList(className);
            }
        }
        
        public static void TryRemove(this VisualElement thiz, VisualElement child)
        {
            // A null parent is a no-op, and an ArgumentException from Remove, such as for an
            // element that is not a child, is swallowed.
            if(thiz == null) return;
            try
            {
                thiz.Remove(child);
            }
            catch (System.ArgumentException)
            {
                //ignored
            }
        }

        public static void DeactivateChildrenPicking(this VisualElement thiz)
        {
            // Query() includes the element itself, hence the filter. Every descendant, not only
            // direct children, becomes unpickable unless it has the pickable class.
            thiz.Query()
                .Where(x => x != thiz)
                .ForEach(x => x.pickingMode = x.ClassListContains("pickable")
                    ? PickingMode.Position
                    : PickingMode.Ignore);
        }

        /// <summary>
        /// Returns whether the class is present after the call.
        /// </summary>
        public static bool ToggleClass(this VisualElement thiz, string className)
        {
            if (thiz.ClassListContains(className))
            {
                thiz.RemoveFromClassList(className);
                return false;
            }

            thiz.AddToClassList(className);
            return true;
        }

        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static VisualElement AssertQ(this VisualElement me, string name = null, string className = null)
        {
            return me.Q(name, className);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T AssertQ<T>(this VisualElement me, string name = null, string className = null)
            where T : VisualElement
        {
            return me.Q<T>(name, className);
        }
    }
}
