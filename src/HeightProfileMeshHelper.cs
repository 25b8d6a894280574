/*
 * Draws a height profile in UI Toolkit as a band below the sample points that fades from the top
 * to fully transparent, with an optional thick line along the tops. DrawHeightProfile is the entry
 * point: it draws the fill through a raw mesh allocation first, then the line through the
 * context's Painter2D, so the line sits over the band. Consecutive samples form one segment each.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public static class HeightProfileMeshHelper
{
    public struct HeightSample
    {
        public float X;
        public float Y;
        public Color Color;
    }

    public static void DrawGradientFillMesh(MeshGenerationContext mgc, IReadOnlyList<HeightSample> samples, float gradientHeight, float topOpacity = 0.5f)
    {
        if (samples == null || samples.Count < 2)
        {
            return;
        }

        int segmentsCount = samples.Count - 1;
        Vertex[] vertices = new Vertex[segmentsCount * 4];
        ushort[] indices = new ushort[segmentsCount * 6];

        for (int i = 0; i < segmentsCount; i++)
        {
            int vStart = i * 4;
            int iStart = i * 6;

            HeightSample s1 = samples[i];
            HeightSample s2 = samples[i + 1];

            float topY1 = s1.Y;
            float topY2 = s2.Y;
            // UI Toolkit's Y grows downward, so adding gradientHeight puts the band's bottom edge
            // below the profile.
            float bottomY1 = s1.Y + gradientHeight;
            float bottomY2 = s2.Y + gradientHeight;

            // Top-Left
            var v0 = new Vertex();
            v0.position = new Vector3(s1.X, topY1, Vertex.nearZ);
            // The top alpha is scaled by topOpacity and the bottom alpha is 0, so interpolation
            // across the quad gives the vertical fade.
            v0.tint = new Color(s1.Color.r, s1.Color.g, s1.Color.b, s1.Color.a * topOpacity);

            // Top-Right
            var v1 = new Vertex();
            v1.position = new Vector3(s2.X, topY2, Vertex.nearZ);
            v1.tint = new Color(s2.Color.r, s2.Color.g, s2.Color.b, s2.Color.a * topOpacity);

            // Bottom-Right
            var v2 = new Vertex();
            v2.position = new Vector3(s2.X, bottomY2, Vertex.nearZ);
            v2.tint = new Color(s2.Color.r, s2.Color.g, s2.Color.b, 0);

            // Bottom-Left
            var v3 = new Vertex();
            v3.position = new Vector3(s1.X, bottomY1, Vertex.nearZ);
            v3.tint = new Color(s1.Color.r, s1.Color.g, s1.Color.b, 0);

            // Each segment has four unshared vertices. For example, 5 samples give 4 segments, 16
            // vertices and 24 indices.
            vertices[vStart + 0] = v0;
            vertices[vStart + 1] = v1;
            vertices[vStart + 2] = v2;
            vertices[vStart + 3] = v3;

            // Indices
            ushort vi0 = (ushort)(vStart + 0);
            ushort vi1 = (ushort)(vStart + 1);
            ushort vi2 = (ushort)(vStart + 2);
            ushort vi3 = (ushort)(vStart + 3);

            // The quad is stored as top-left, top-right, bottom-right, bottom-left and is split
            // into triangles 0-1-2 and 0-2-3.
            indices[iStart + 0] = vi0;
            indices[iStart + 1] = vi1;
            indices[iStart + 2] = vi2;

            indices[iStart + 3] = vi0;
            indices[iStart + 4] = vi2;
            indices[iStart + 5] = vi3;
        }

        // A null texture makes the vertices untextured, so only their tint colours show.
        var writeData = mgc.Allocate(vertices.Length, indices.Length, null);
        writeData.SetAllVertices(vertices);
        writeData.SetAllIndices(indices);
    }

    private static void DrawProfileLineAA(Painter2D painter, IReadOnlyList<HeightSample> samples, float thickness, float widthPixels, float spacingBetweenSamples = 0f, float edgePadding = 0.5f)
    {
        if (samples == null || samples.Count < 2 || thickness <= 0f || widthPixels <= 0f)
        {
            return;
        }

        // This value is the sample count, and the loop stops one short of it to pair each sample
        // with the next.
        int segmentsCount = samples.Count;
        float halfSpacing = spacingBetweenSamples * 0.5f;
        float halfThickness = thickness * 0.5f;
        float minX = edgePadding;
        float maxX = widthPixels - edgePadding;

        for (int i = 0; i < segmentsCount - 1; i++)
        {
            HeightSample s1 = samples[i];
            HeightSample s2 = samples[i + 1];

            // Skip segments entirely outside bounds
            if (s1.X < minX && s2.X < minX) continue;
            if (s1.X > maxX && s2.X > maxX) continue;

            // Each end is pulled inward by halfSpacing, leaving a gap of spacingBetweenSamples
            // between strips. With thickness 2 and Y 10, the strip spans Y 9 to 11.
            Vector2 p0 = new Vector2(s1.X + halfSpacing, s1.Y - halfThickness);
            Vector2 p1 = new Vector2(s2.X - halfSpacing, s2.Y - halfThickness);

            // The clamp keeps ends inside the padded width. With width 100 and padding 0.5, X
            // stays within 0.5 to 99.5.
            p0.x = Mathf.Clamp(p0.x, minX, maxX);
            p1.x = Mathf.Clamp(p1.x, minX, maxX);

            // Clamping or spacing can shrink a segment to zero width, and such degenerate strips
            // are skipped.
            if (Mathf.Approximately(p0.x, p1.x))
            {
                continue;
            }

            Vector2 p2 = new Vector2(p0.x, p0.y + thickness);
            Vector2 p3 = new Vector2(p1.x, p1.y + thickness);

            painter.BeginPath();
            // Each strip takes only its left sample's colour. Colours are not blended along the
            // segment.
            painter.fillColor = s1.Color;

            painter.MoveTo(p0);
            painter.LineTo(p1);
            painter.LineTo(p3);
            painter.LineTo(p2);
            painter.ClosePath();

            painter.Fill(FillRule.NonZero);
        }
    }

    public static void DrawHeightProfile(MeshGenerationContext mgc, IReadOnlyList<HeightSample> samples, float gradientHeight, float lineThickness, float topOpacity, float widthPixels, float lineSpacingBetweenSamples = 0f)
    {
        if (samples == null || samples.Count < 2) return;

        if (gradientHeight > 0f)
        {
            DrawGradientFillMesh(mgc, samples, gradientHeight, topOpacity);
        }

        if (lineThickness > 0f)
        {
            // Here edgePadding keeps its default of 0.5.
            DrawProfileLineAA(mgc.painter2D, samples, lineThickness, widthPixels, lineSpacingBetweenSamples);
        }
    }
}
