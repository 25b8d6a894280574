/*
 * Copies a terrain chunk's mesh vertices at construction, computes their horizontal bounds and
 * puts each triangle into every 5-unit grid cell that its XZ bounding box touches. A height query
 * then looks up a single cell and tests only that cell's triangles, using barycentric coordinates
 * in the XZ plane. The class also tracks the chunk's start frame and the route frame ranges it
 * lies under; these two decide whether a frame counts as near the chunk. It can build a
 * rounding-based map of vertices that sit at the same place, and it copies the chunk's source file
 * for publishing.
 */
using System.Collections.Generic;
using System.IO;
using Sydenor.Backend.AR.Object;
using SydenorLib.Video;
using UnityEngine;

namespace Sydenor.Backend.AR.Route
{
    /// <summary>
    /// Vertical ray tests against one terrain chunk mesh (in route coordinates) and the route frames the chunk lies under.
    /// </summary>
    public class ModelIntersector
    {
        /// <summary>
        /// Horizontal (XZ) bounding box of the chunk; height is ignored.
        /// </summary>
        public struct HorizontalBounds
        {
            public float MinX, MaxX, MinZ, MaxZ;

            public bool Contains(Vector3 p) => p.x >= MinX && p.x <= MaxX && p.z >= MinZ && p.z <= MaxZ;
        }

        /// <summary>
        /// Grid cell edge length; a point maps to cell (floor(x/5), floor(z/5)), so x = 12.3 falls
        /// in column 2 and x = -0.1 in column -1.
        /// </summary>
        private const float CellSize = 5f;
        /// <summary>
        /// Margin in frames that IsNearStartFrameOrFrameRanges adds around the start frame and
        /// around each range.
        /// </summary>
        private const int NearFrames = 300;

        public readonly ARModel model;
        public readonly FrameRanges frameRanges = new FrameRanges();
        public HorizontalBounds boundary;

        private readonly Mesh mesh;
        private readonly Vector3[] vertices;
        private readonly int[] triangles;
        /// <summary>
        /// Maps a grid cell to the starting indices into triangles (multiples of 3) of the
        /// triangles whose XZ box overlaps that cell; one triangle can appear in several cells.
        /// </summary>
        private readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();
        /// <summary>
        /// Null until FindDuplicities runs.
        /// </summary>
        private int[] duplicateOf;

        public ModelIntersector(ARModel model)
        {
            this.model = model;
            // With no instance or no MeshFilter, mesh stays null; the chunk then has no vertices
            // or triangles, and every vertical test returns false.
            mesh = model.Instance != null && model.Instance.TryGetComponent<MeshFilter>(out var filter) ? filter.sharedMesh : null;
            // own copy: the terrain as loaded, while the chunks transformer moves the mesh's vertices
            vertices = mesh != null ? (Vector3[])mesh.vertices.Clone() : new Vector3[0];
            triangles = mesh?.triangles ?? new int[0];
            // -1 marks an unknown start frame until UpdateChunkStartFrame runs; the near-frame
            // test ignores negative values.
            StartFrame = -1;
            // Built from the loaded vertices, which are never modified here, so the grid and
            // bounds keep describing the unbent terrain after the mesh is moved.
            BuildCells();
        }

        public Mesh Mesh => mesh;
        public Vector3[] Vertices => vertices;
        public float StartFrame { get; private set; }
        /// <summary>
        /// Raised when the working vertices differ from what was last uploaded; the chunks
        /// transformer clears it after uploading.
        /// </summary>
        public bool MeshChanged { get; set; }

        /// <summary>
        /// Index of the first vertex at the same place, for each vertex (itself when unique).
        /// </summary>
        public int[] DuplicateOf => duplicateOf;

        /// <summary>
        /// Rounds each coordinate to a multiple of tolerance and treats vertices with the same
        /// rounded triple as one place; for example, with tolerance 0.01, x = 1.004 and x = 0.996
        /// both round to key 100.
        /// </summary>
        public void FindDuplicities(float tolerance)
        {
            var result = new int[vertices.Length];
            var seen = new Dictionary<(long, long, long), int>();
            for (var i = 0; i < vertices.Length; i++)
            {
                var v = vertices[i];
                var key = ((long)System.Math.Round(v.x / tolerance), (long)System.Math.Round(v.y / tolerance), (long)System.Math.Round(v.z / tolerance));
                // Later vertices always point at the first index stored for the key, so every
                // entry names a first occurrence and no chains form.
                if (seen.TryGetValue(key, out var first))
                {
                    result[i] = first;
                }
                else
                {
                    seen[key] = i;
                    result[i] = i;
                }
            }

            duplicateOf = result;
        }

        public void UpdateChunkStartFrame(IVideoSync videoSync)
        {
            var data = model.Data;
            // Uses the chunk's stored frame when it is valid; otherwise it converts the stored
            // distance to a video frame.
            StartFrame = data.IsFrameValid() ? data.Frame : videoSync.GetVideoFrameAtDistance(data.Distance);
        }

        public bool IsNearStartFrameOrFrameRanges(int frame)
        {
            // Example: with StartFrame 1000, frame 1250 is near (250 ≤ 300), while frame 1301
            // falls through to the ranges check.
            if (StartFrame >= 0 && Mathf.Abs(frame - StartFrame) <= NearFrames)
            {
                return true;
            }

            foreach (var range in frameRanges.ranges)
            {
                // A range of 2000-2500 counts frames 1700 through 2800 as near.
                if (frame >= range.Item1 - NearFrames && frame <= range.Item2 + NearFrames)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Intersects the vertical line through the point with the mesh; keeps the hit closest in height to the point.
        /// </summary>
        public bool FindVerticalIntersection(Vector3 point, ref float minDistance, ref Vector3 intersection)
        {
            // Only the point's own cell is searched; when that cell is empty, the method returns
            // false and leaves minDistance and intersection untouched.
            if (!cells.TryGetValue(Cell(point.x, point.z), out var candidates))
            {
                return false;
            }

            var found = false;
            // minDistance is passed by ref, so a caller can test several chunks in turn and keep
            // the single closest hit; found is true only if this chunk improved on it.
            foreach (var t in candidates)
            {
                var a = vertices[triangles[t]];
                var b = vertices[triangles[t + 1]];
                var c = vertices[triangles[t + 2]];
                // This is twice the signed XZ area of the triangle; a value near zero means a
                // vertical or degenerate triangle with no usable height, so it is skipped.
                var det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(det) < 1e-9f)
                {
                    continue;
                }

                // u, v and w are barycentric weights of the point's XZ projection; when all three
                // are non-negative, the point is inside the triangle or on an edge. For example, a
                // point exactly at corner a gives u = 1 and v = w = 0, so y = a.y.
                var u = ((b.z - c.z) * (point.x - c.x) + (c.x - b.x) * (point.z - c.z)) / det;
                var v = ((c.z - a.z) * (point.x - c.x) + (a.x - c.x) * (point.z - c.z)) / det;
                var w = 1 - u - v;
                if (u < 0 || v < 0 || w < 0)
                {
                    continue;
                }

                // The height is interpolated from the three corner heights; the returned point
                // keeps the query's x and z.
                var y = u * a.y + v * b.y + w * c.y;
                var distance = Mathf.Abs(y - point.y);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    intersection = new Vector3(point.x, y, point.z);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Writes the chunk to the file for the published AR package; the chunk file format itself belongs to the
        /// chunk loader, so the downloaded chunk file is what is written.
        /// </summary>
        public void SaveChunkMesh(string localPath)
        {
            // When there is no source file, nothing is written and no error is raised.
            if (string.IsNullOrEmpty(model.FilePath) || !File.Exists(model.FilePath))
            {
                return;
            }

            var dir = Path.GetDirectoryName(localPath);
            // A bare file name has no directory part, so directory creation is skipped.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Overwrites any existing file at localPath.
            File.Copy(model.FilePath, localPath, true);
        }

        private void BuildCells()
        {
            if (vertices.Length == 0)
            {
                // Inverted bounds (min 1 > max -1) make Contains false for every point, and no
                // cells are built.
                boundary = new HorizontalBounds { MinX = 1, MaxX = -1, MinZ = 1, MaxZ = -1 };
                return;
            }

            // Starting from extreme values lets the first vertex set all four limits.
            boundary = new HorizontalBounds { MinX = float.MaxValue, MaxX = float.MinValue, MinZ = float.MaxValue, MaxZ = float.MinValue };
            foreach (var v in vertices)
            {
                boundary.MinX = Mathf.Min(boundary.MinX, v.x);
                boundary.MaxX = Mathf.Max(boundary.MaxX, v.x);
                boundary.MinZ = Mathf.Min(boundary.MinZ, v.z);
                boundary.MaxZ = Mathf.Max(boundary.MaxZ, v.z);
            }

            // Steps through the index buffer three entries at a time; a trailing incomplete
            // triangle is skipped by the t + 2 < Length test.
            for (var t = 0; t + 2 < triangles.Length; t += 3)
            {
                var a = vertices[triangles[t]];
                var b = vertices[triangles[t + 1]];
                var c = vertices[triangles[t + 2]];
                // The cell span covers the triangle's XZ bounding box, which can include cells the
                // triangle does not touch; the barycentric test filters those out later. For
                // example, corners at x 3 and x 12 span columns 0 to 2.
                var (x0, z0) = Cell(Mathf.Min(a.x, Mathf.Min(b.x, c.x)), Mathf.Min(a.z, Mathf.Min(b.z, c.z)));
                var (x1, z1) = Cell(Mathf.Max(a.x, Mathf.Max(b.x, c.x)), Mathf.Max(a.z, Mathf.Max(b.z, c.z)));
                for (var x = x0; x <= x1; x++)
                {
                    for (var z = z0; z <= z1; z++)
                    {
                        if (!cells.TryGetValue((x, z), out var list))
                        {
                            cells[(x, z)] = list = new List<int>();
                        }

                        list.Add(t);
                    }
                }
            }
        }

        private static (int, int) Cell(float x, float z) => (Mathf.FloorToInt(x / CellSize), Mathf.FloorToInt(z / CellSize));
    }
}
