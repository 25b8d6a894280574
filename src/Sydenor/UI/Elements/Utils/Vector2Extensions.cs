using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.Utils
{
    /// <summary>
    /// The point must be in panel coordinates, such as an event's position, not its localPosition.
    /// </summary>
    public static class Vector2Extensions
    {
        /// <summary>Turns a panel (world) position into <paramref name="element"/>'s local space.</summary>
        public static Vector2 WorldToLocal(this Vector2 worldPoint, VisualElement element)
        {
            return element.WorldToLocal(worldPoint);
        }
    }
}
