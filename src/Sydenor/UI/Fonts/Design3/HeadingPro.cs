using TMPro;
using UnityEngine;

namespace Sydenor.UI.Fonts.Design3
{
    /// <summary>
    /// The Heading Pro font faces of the Design 3 style. The font art is not part of the scripts: a blank font asset stands in.
    /// </summary>
    public static class HeadingPro
    {
        public static readonly TMP_FontAsset DoubleRegular500 = ScriptableObject.CreateInstance<TMP_FontAsset>();
    }
}
