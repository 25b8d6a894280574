// Part of the stand-in for the Unity engine (UnityEngine.dll and the uGUI, TextMeshPro and Visual
// Scripting packages), because Unity cannot run here. Plain holders of what is set; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            EventSystem = eventSystem;
        }

        internal EventSystem EventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    // Named only by a `using static` in src/ (nothing of it is used).
    public class GridLayoutGroup : UIBehaviour
    {
    }
}

// Imported by src/ but nothing of it is used; the namespace must exist for the `using` to compile.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516
    }

    public static class ShaderUtilities
    {
        /// <summary>
        /// These are fixed numbers, while TextMeshPro fills them from Shader.PropertyToID.
        /// </summary>
        public static int ID_FaceDilate = 1;
        public static int ID_OutlineSoftness = 2;
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private Material m_FontMaterial;

        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing { get; set; }
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }

        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }

        public Material fontMaterial
        {
            // The first read builds a fresh material from the distance-field shader and ignores
            // the assigned font, while TextMeshPro returns an instance of the font's material.
            get => m_FontMaterial ??= new Material(Shader.Find("TextMeshPro/Distance Field"));
            set => m_FontMaterial = value;
        }

        /// <summary>
        /// Does nothing, while TextMeshPro rebuilds the text mesh and its text info right away.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; }
    }
}

namespace UnityEngine.Profiling
{
    public sealed class Profiler
    {
        /// <summary>
        /// Both figures come from the .NET garbage collector, while Unity reports memory that the
        /// engine itself reserved and allocated.
        /// </summary>
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}

// Only the three Visual Scripting members src/ uses (the package's other names would clash with project names).
namespace Unity.VisualScripting
{
    public static class ComponentHolderProtocol
    {
        public static T AddComponent<T>(this UnityEngine.Object uo) where T : Component
        {
            var go = uo as GameObject ?? ((Component)uo).gameObject;
            return go.AddComponent<T>();
        }
    }

    public static class LinqUtility
    {
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T> enumerable) => enumerable.Where(i => i != null);

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
