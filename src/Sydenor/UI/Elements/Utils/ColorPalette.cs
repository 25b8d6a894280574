/*
 * Asset holding a plain array of colors, created from the Custom menu.
 */
using UnityEngine;

namespace Sydenor.UI.Elements.Utils
{
    [CreateAssetMenu(fileName = "ColorPalette", menuName = "Custom/Color Palette")]
    public class ColorPalette : ScriptableObject
    {
        public Color[] Colors;
    }
}
