/*
 * Static facade holding one RouteTransformer, a ChunksTransformer built on it, the debug
 * trajectories and one set of frame ranges waiting to be recomputed. Callers add ranges with
 * AddUpdateFrameRange. UpdateFlaggedFrameRanges then recomputes the route over those ranges, bends
 * the chunk vertices in them, optionally fills holes for each range using chunks ordered by their
 * first frame, and optionally uploads changed meshes. The ranges stay flagged until
 * ClearUpdateFrameRanges or ClearAll, so repeated updates process them again. ChunksTransformer
 * caches, for each chunk vertex near the road, its frame and lateral offset, rewrites heights
 * between the lane edges and pushes changed vertex arrays to the meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Object;
using SydenorLib.AR;
using SydenorLib.Video;
using UnityEngine;

namespace Sydenor.Backend.AR.Route
{
    /// <summary>
    /// The one route transformer of the open project, the chunk meshes bent to it and the frame ranges waiting for an update.
    /// </summary>
    public static class RouteTransformerManager
    {
        /// <summary>
        /// Holds merged, sorted ranges; the preprocess and update passes both read it, and neither
        /// clears it.
        /// </summary>
        private static readonly FrameRanges UpdateRanges = new FrameRanges();

        public static RouteTransformer RouteTransformer { get; } = new RouteTransformer();
        /// <summary>
        /// Declared after RouteTransformer because static initializers run in textual order; placed
        /// before it, this constructor would receive null.
        /// </summary>
        public static ChunksTransformer ChunksTransformer { get; } = new ChunksTransformer(RouteTransformer);
        public static TransformersDebug TransformersDebug { get; } = new TransformersDebug();

        public static bool Prepared => RouteTransformer.RoutePrepared;
        /// <summary>
        /// 0 while no route is set, which AddUpdateFrameRange treats as having no upper limit.
        /// </summary>
        public static int FrameCount => RouteTransformer.route?.FrameCount ?? 0;
        public static bool DebugLinesEnabled { get; private set; }

        public static void SetRouteParams(ARRoute route, List<ARLaneWidthModel> sortedKeyPoints) => RouteTransformer.SetRouteParams(route, sortedKeyPoints);

        /// <summary>
        /// Drops the debug trajectories along with the route, chunks and pending ranges;
        /// DebugLinesEnabled and the chunks transformer's Enabled flag are kept.
        /// </summary>
        public static void ClearAll()
        {
            RouteTransformer.ClearAll();
            ChunksTransformer.Clear();
            UpdateRanges.Clear();
            TransformersDebug.leftSimplifiedTrajectoryPositions = null;
            TransformersDebug.rightSimplifiedTrajectoryPositions = null;
        }

        public static void AddChunkMesh(ARModel model) => RouteTransformer.AddMesh(model);

        public static void SaveChunkMesh(string arName, string localPath) => RouteTransformer.SaveChunkMesh(arName, localPath);

        public static void FindVertexDuplicities() => RouteTransformer.FindVertexDuplicities();

        public static void UpdateChunkStartFrames(IVideoSync videoSync) => RouteTransformer.UpdateChunkStartFrames(videoSync);

        public static void MergeNearChunkFrameRanges(int maxDistance) => RouteTransformer.MergeNearChunkFrameRanges(maxDistance);

        public static void AddUpdateFrameRange(int fromFrame, int toFrame)
        {
            // before the first SetRouteParams the route is not known yet: the callers' frames are kept as they are
            var last = FrameCount > 0 ? FrameCount - 1 : int.MaxValue;
            // Example: with FrameCount 1000, a range of (-5, 1200) is stored as 0-999; with
            // FrameCount 0 it becomes 0-1200, because only negatives are raised to 0.
            UpdateRanges.AddRange(Mathf.Clamp(fromFrame, 0, last), Mathf.Clamp(toFrame, 0, last));
        }

        public static void ClearUpdateFrameRanges() => UpdateRanges.Clear();

        /// <summary>
        /// Computes the route sides of the flagged ranges on the unchanged terrain, so the chunks learn which frames they lie under.
        /// </summary>
        public static void UpdateFlaggedFrameRangesPreprocess()
        {
            // Runs only the route pass, without chunk bending, and keeps the ranges so the full
            // update can follow.
            if (Prepared && !UpdateRanges.IsEmpty)
            {
                RouteTransformer.UpdateRoute(UpdateRanges);
            }
        }

        public static void UpdateFlaggedFrameRanges(bool uploadMeshes, bool fillHoles)
        {
            // With no route or nothing flagged, chunks, holes and uploads are all left alone.
            if (!Prepared || UpdateRanges.IsEmpty)
            {
                return;
            }

            // The chunk pass below reads the transformer's widths and side positions, so the route
            // is recomputed first.
            RouteTransformer.UpdateRoute(UpdateRanges);
            ChunksTransformer.UpdateChunkMeshes(UpdateRanges);

            if (fillHoles)
            {
                // Only chunks that are shown and lie under at least one frame take part, ordered
                // by their first frame; the list is built once and reused for every pending range.
                var chunks = RouteTransformer.modelIntersectors
                    .Where(m => m.model.Instance != null && !m.frameRanges.IsEmpty)
                    .OrderBy(m => m.frameRanges.First)
                    .Select(m => new ChunkData(m))
                    .ToList();
                // With no candidate chunk, FillHoles is not called at all.
                if (chunks.Count > 0)
                {
                    foreach (var range in UpdateRanges.ranges)
                    {
                        RouteTransformer.FillHoles(range.Item1, range.Item2, chunks);
                    }
                }
            }

            if (uploadMeshes)
            {
                // Uploads every chunk marked as changed, including chunks marked by earlier
                // updates that skipped the upload.
                UploadFlaggedChunkMeshes();
            }
        }

        public static void UploadFlaggedChunkMeshes() => ChunksTransformer.UploadChunkMeshes();

        public static void UpdateEverything()
        {
            if (!Prepared)
            {
                return;
            }

            // Replaces any pending ranges with the whole route, 0 to FrameCount - 1, then updates
            // with hole filling and upload; the full range stays flagged afterwards.
            ClearUpdateFrameRanges();
            AddUpdateFrameRange(0, FrameCount - 1);
            UpdateFlaggedFrameRanges(true, true);
        }

        public static float VerticalOffsetOnTrajectory(float frame, float xOffset) => RouteTransformer.VerticalOffsetOnTrajectory(frame, xOffset);

        public static void VerticalOffsetsOnTrajectoryOnExactFrame(int frame, out float leftOffset, out float rightOffset)
        {
            // Without a route or computed side positions, both offsets read 0.
            if (!Prepared || RouteTransformer.routeLeftPositions == null)
            {
                leftOffset = rightOffset = 0;
                return;
            }

            RouteTransformer.VerticalOffsetsOnTrajectoryOnExactFrame(frame, out leftOffset, out rightOffset);
        }

        public static (float, Quaternion) VerticalOffsetAndRotationOnTrajectory(float frame, Vector3 position, Quaternion rotation,
            Quaternion objectRotation, (float left, float right) laneWidth, float xOffset)
        {
            return RouteTransformer.VerticalOffsetAndRotationOnTrajectory(frame, position, rotation, objectRotation, laneWidth, xOffset);
        }

        public static void FindBestTrajectoryPointsOnExactFrame(int frame, out Vector3 routePos, out Vector3 routeLeftPos,
            out Vector3 routeRightPos, out float routeLeftOffset, out float routeRightOffset)
        {
            RouteTransformer.FindBestTrajectoryPointsOnExactFrame(frame, out routePos, out routeLeftPos, out routeRightPos,
                out routeLeftOffset, out routeRightOffset);
        }

        /// <summary>
        /// Holes in the terrain under the road are drawn grey while the 3D world is shown, else they only receive shadows.
        /// </summary>
        public static void Change3DWorldVisibility(bool visible) => RouteTransformer.ChangeMaterialsToHoles(visible);

        public static void SwitchTrajectoryMode() => RouteTransformer.SwitchTrajectoryMode();

        public static void SwitchTrajectorySmoothing() => RouteTransformer.smoothingEnabled = !RouteTransformer.smoothingEnabled;

        public static void SwitchDebugLinesEnabled() => DebugLinesEnabled = !DebugLinesEnabled;

        /// <summary>
        /// Turning the chunks transformer off restores and uploads the loaded vertices of every
        /// chunk at once.
        /// </summary>
        public static void SwitchChunksTransformerEnabled() => ChunksTransformer.Enabled = !ChunksTransformer.Enabled;

        public static void UpdateDebugLines(int fromFrame, int toFrame)
        {
            var t = RouteTransformer;
            if (t.routeLeftPositions == null)
            {
                return;
            }

            // Starts at 1 because each segment joins frame i - 1 to frame i; for example,
            // fromFrame 0 and toFrame 3 draw segments 0-1, 1-2 and 2-3. A duration of 0 shows each
            // line for a single frame, so these lines stay visible only if this is called every
            // frame.
            for (var i = Mathf.Max(fromFrame, 1); i <= toFrame && i < t.routeLeftPositions.Length; i++)
            {
                Debug.DrawLine(t.routeLeftPositions[i - 1], t.routeLeftPositions[i], Color.red, 0);
                Debug.DrawLine(t.routeRightPositions[i - 1], t.routeRightPositions[i], Color.green, 0);
                // Frames flagged in routeErrors get a magenta line drawn across between the two
                // sides.
                if (t.routeErrors[i])
                {
                    Debug.DrawLine(t.routeLeftPositions[i], t.routeRightPositions[i], Color.magenta, 0);
                }
            }
        }

        public static void UpdateSimplifiedTrajectoryDebugLines()
        {
            DrawPolyline(TransformersDebug.leftSimplifiedTrajectoryPositions, Color.yellow);
            DrawPolyline(TransformersDebug.rightSimplifiedTrajectoryPositions, Color.blue);
        }

        private static void DrawPolyline(Vector3[] points, Color color)
        {
            // A null or single-point array draws nothing.
            for (var i = 1; points != null && i < points.Length; i++)
            {
                Debug.DrawLine(points[i - 1], points[i], color, 0);
            }
        }
    }

    /// <summary>
    /// Simplified trajectories computed by the lane width editor, kept for the debug lines.
    /// </summary>
    public class TransformersDebug
    {
        /// <summary>
        /// Null until assigned; ClearAll resets both to null, and DrawPolyline skips null arrays.
        /// </summary>
        public Vector3[] leftSimplifiedTrajectoryPositions;
        public Vector3[] rightSimplifiedTrajectoryPositions;
    }

    /// <summary>
    /// Bends the chunk meshes so that the terrain between the lane edges follows the (smoothed) road surface.
    /// </summary>
    public class ChunksTransformer
    {
        // vertices farther than this from the trajectory are never moved
        private const float MaxLateralDistance = 15f;

        private readonly RouteTransformer routeTransformer;
        /// <summary>
        /// Per-chunk cache filled by PrepareChunkMeshes; chunks missing from it are never bent or
        /// uploaded.
        /// </summary>
        private readonly Dictionary<ModelIntersector, ChunkVertices> chunks = new Dictionary<ModelIntersector, ChunkVertices>();
        private bool enabled = true;

        /// <summary>
        /// Current is the full working vertex array; Indices, Frames and Laterals are parallel
        /// arrays that cover only the vertices within MaxLateralDistance of the trajectory.
        /// </summary>
        private class ChunkVertices
        {
            public Vector3[] Current;
            public int[] Indices;
            public int[] Frames;
            public float[] Laterals;
        }

        public ChunksTransformer(RouteTransformer routeTransformer)
        {
            this.routeTransformer = routeTransformer;
        }

        public bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                if (!enabled)
                {
                    // Disabling reverts the meshes to their loaded vertices at once; re-enabling
                    // changes nothing until the next UpdateChunkMeshes.
                    RestoreAll();
                }
            }
        }

        /// <summary>
        /// Drops the cached vertex data but leaves already uploaded meshes as they are.
        /// </summary>
        public void Clear() => chunks.Clear();

        /// <summary>
        /// Finds, for every chunk vertex near the road, its route frame and lateral offset from the trajectory.
        /// </summary>
        public void PrepareChunkMeshes(Action<float> progressCallback = null)
        {
            // All inputs come from the route transformer, so it must already have its grid and
            // route positions; with no grid, each chunk gets empty parallel arrays and an
            // unchanged copy of its vertices.
            var grid = routeTransformer.trajectoryGrid;
            var positions = routeTransformer.routePositions;
            var orientations = routeTransformer.routeOrientations;
            var intersectors = routeTransformer.modelIntersectors.ToList();
            var prepared = new Dictionary<ModelIntersector, ChunkVertices>();

            for (var c = 0; c < intersectors.Count; c++)
            {
                var intersector = intersectors[c];
                var original = intersector.Vertices;
                var indices = new List<int>();
                var frames = new List<int>();
                var laterals = new List<float>();
                for (var i = 0; grid != null && i < original.Length; i++)
                {
                    // A negative frame means the grid found no trajectory point for this vertex.
                    var frame = grid.FindNearestFrame(original[i]);
                    if (frame < 0)
                    {
                        continue;
                    }

                    // lateral is the signed distance along the frame's rotated right axis:
                    // positive on the right, negative on the left. For example, a vertex 3 units
                    // to the right of the trajectory point gives 3.
                    var right = orientations[frame] * Vector3.right;
                    var lateral = Vector3.Dot(original[i] - positions[frame], right);
                    if (Mathf.Abs(lateral) > MaxLateralDistance)
                    {
                        continue;
                    }

                    indices.Add(i);
                    frames.Add(frame);
                    laterals.Add(lateral);
                }

                prepared[intersector] = new ChunkVertices
                {
                    Current = (Vector3[])original.Clone(),
                    Indices = indices.ToArray(),
                    Frames = frames.ToArray(),
                    Laterals = laterals.ToArray(),
                };
                // Reports the fraction of chunks done, for example 0.25 after the first of four;
                // with no chunks, it is never called.
                progressCallback?.Invoke((float)(c + 1) / intersectors.Count);
            }

            // The new cache is complete before it replaces the old one under a lock on the
            // dictionary; chunks that are no longer in the route transformer drop out.
            lock (chunks)
            {
                chunks.Clear();
                foreach (var pair in prepared)
                {
                    chunks[pair.Key] = pair.Value;
                }
            }
        }

        public void UpdateChunkMeshes(FrameRanges frameRanges)
        {
            // Does nothing while disabled or before route widths exist.
            if (!enabled || routeTransformer.routeWidths == null)
            {
                return;
            }

            var t = routeTransformer;
            // Heights come from the smoothed side lines when smoothing is on, otherwise from the
            // raw ones.
            var left = t.smoothingEnabled ? t.routeLeftPositionsSmoothed : t.routeLeftPositions;
            var right = t.smoothingEnabled ? t.routeRightPositionsSmoothed : t.routeRightPositions;
            if (left == null || right == null)
            {
                return;
            }

            foreach (var pair in chunks)
            {
                var chunk = pair.Value;
                var original = pair.Key.Vertices;
                var changed = false;
                for (var k = 0; k < chunk.Indices.Length; k++)
                {
                    var frame = chunk.Frames[k];
                    // Vertices whose frame is not flagged keep their current height.
                    if (!frameRanges.Contains(frame))
                    {
                        continue;
                    }

                    var index = chunk.Indices[k];
                    var width = t.routeWidths[frame];
                    var lateral = chunk.Laterals[k];
                    // Starts from the loaded vertex, so a vertex that no longer qualifies returns
                    // to its original height instead of keeping an old bend.
                    var vertex = original[index];
                    // width.x is the extent to the left of the trajectory and width.y the extent
                    // to the right; only vertices between them, on frames without a mesh error,
                    // are flattened.
                    if (!t.routeMeshErrors[frame] && lateral >= -width.x && lateral <= width.y)
                    {
                        // Maps lateral from -width.x..width.y onto 0..1 between the left and right
                        // edge heights; for example, widths 2 and 3 with lateral 0.5 give (0.5 +
                        // 2) / 5 = 0.5, halfway between the edge heights.
                        vertex.y = LerpUnclamped.LerpF(left[frame].y, right[frame].y, (lateral + width.x) / (width.x + width.y));
                    }

                    // Only a real change marks the chunk, so uploads are limited to chunks that
                    // moved.
                    if (chunk.Current[index] != vertex)
                    {
                        chunk.Current[index] = vertex;
                        changed = true;
                    }
                }

                if (changed)
                {
                    pair.Key.MeshChanged = true;
                }
            }
        }

        public void UploadChunkMeshes()
        {
            foreach (var pair in chunks)
            {
                var intersector = pair.Key;
                // A chunk without a mesh stays flagged, because it is skipped before its flag is
                // cleared.
                if (!intersector.MeshChanged || intersector.Mesh == null)
                {
                    continue;
                }

                intersector.Mesh.vertices = (Vector3[])pair.Value.Current.Clone();
                // UploadMeshData(false) sends the vertices to the GPU and keeps the mesh readable
                // on the CPU, so it can be changed again later.
                intersector.Mesh.UploadMeshData(false);
                intersector.MeshChanged = false;
            }
        }

        private void RestoreAll()
        {
            foreach (var pair in chunks)
            {
                // Each working array is reset to a fresh copy of the loaded vertices and flagged,
                // then uploaded below; the cached frames and laterals are kept.
                pair.Value.Current = (Vector3[])pair.Key.Vertices.Clone();
                pair.Key.MeshChanged = true;
            }

            UploadChunkMeshes();
        }
    }
}
