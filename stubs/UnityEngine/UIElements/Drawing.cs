// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. generateVisualContent gets a MeshGenerationContext whose painter and mesh writer keep
// their settings and record nothing: nothing is drawn. It is called once per frame for an element in a
// panel after MarkDirtyRepaint (and when it first joins a panel or its layout changes).
using System;

namespace UnityEngine.UIElements
{
    public enum FillRule { NonZero, OddEven }

    public enum LineCap { Butt, Round }

    public enum LineJoin { Miter, Bevel, Round }

    public struct Vertex
    {
        public static readonly float nearZ = -1f;
        public Vector3 position;
        public Color32 tint;
    }

    public class MeshWriteData
    {
        internal MeshWriteData()
        {
        }

        public void SetAllVertices(Vertex[] vertices)
        {
        }

        public void SetAllIndices(ushort[] indices)
        {
        }
    }

    public class Painter2D : IDisposable
    {
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public Gradient strokeGradient { get; set; }
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
        public void Dispose() { }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
        {
            return new MeshWriteData();
        }
    }
}
