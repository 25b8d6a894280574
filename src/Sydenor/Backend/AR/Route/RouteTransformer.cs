/*
 * Builds, for each video frame of an AR route, the rider trajectory, the lane widths and the left
 * and right road edges. It then fits those edges onto the terrain models held by ModelIntersector
 * and turns them into height offsets and cross-slope angles. SetRouteParams must run first: it
 * stores the route once and fills positions, orientations and the TrajectoryGrid. UpdateRoute then
 * runs each frame range through widths, sides, inclinations, smoothing and smoothed sides, in that
 * order, because each step reads the arrays the step before it wrote. Query methods such as
 * VerticalOffsetAndRotationOnTrajectory read these arrays at runtime and interpolate between whole
 * frames, and TrajectoryMode changes both how the edges are fitted and how the queries answer.
 * Frames where a terrain hit is missing or too far off are flagged in routeErrors and
 * routeMeshErrors, and FillHoles covers those spans with generated strip meshes parented to the
 * chunk models.
 */
using SydenorLib.AR;
using SydenorLib.Video;
using Sydenor.Backend.AR.Object;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Utils;

namespace Sydenor.Backend.AR.Route
{
    /// <summary>
    /// Prebere si trajektoriu a bocne krivky z cesty.
    /// Nasledne vypocita ich inklinaciu a zips sa snazi odstranit pre krajnice, kde sa vyskystuje chyba.
    /// </summary>
    public class RouteTransformer
    {
        /// <summary>
        /// Shader for hole meshes while they are hidden; GetHoleMaterial chooses between this one
        /// and ShaderVisibleRef.
        /// </summary>
        private const string ShaderRef = "Sydenor/ShadowReceiver";
        private const string ShaderVisibleRef = "Standard";
        /// <summary>
        /// Current hole visibility; ChangeMaterialsToHoles compares against it to skip a swap that
        /// would change nothing.
        /// </summary>
        private bool visibleHoles = false;
        public ARRoute route;

        // Positions, orientations and widths of the route.
        public Vector3[] routePositions;
        /// <summary>
        /// Rebuilt from routePositions on every UpdateTrajectory and set to null by ClearAll.
        /// </summary>
        public TrajectoryGrid trajectoryGrid; // for faster hit testing of axis-aligned boundaries

        /// <summary>
        /// Orientation per frame; UpdateRouteSides rotates Vector3.left by it to place the edges to
        /// the sides of the trajectory.
        /// </summary>
        public Quaternion[] routeOrientations;
        /// <summary>
        /// Lane widths per frame: x is the distance to the left edge and y the distance to the
        /// right edge, filled by UpdateRouteWidths from sortedKeyPoints or with the default (1,
        /// 0.5).
        /// </summary>
        public Vector2[] routeWidths;

        // Difference positions and inclinations of terrain and route.
        public float[] routeInclinationsLeft;
        public float[] routeInclinationsRight;

        /// <summary>
        /// Moving averages of the angles above, written by SmoothInclinations and turned back into
        /// heights by InclinationsToSmoothedPositions.
        /// </summary>
        public float[] routeInclinationsSmoothedLeft;
        public float[] routeInclinationsSmoothedRight;

        /// <summary>
        /// Squared horizontal length (y ignored) of the step from frame i to frame i+1;
        /// UpdateTrajectory does not write the last entry.
        /// </summary>
        public float[] routeSegmentSqrMagnitudes;
        /// <summary>
        /// Set for a frame when an edge has no terrain hit, or when a hit lies 2 or more units from
        /// the edge vertically; UpdateRouteSides always sets it together with routeMeshErrors.
        /// </summary>
        public bool[] routeErrors;
        /// <summary>
        /// Read by MeshHasHoles, FillHoles and InclinationsToSmoothedPositions; a true entry means
        /// the edges at that frame were left at their unfitted positions.
        /// </summary>
        public bool[] routeMeshErrors;

        // Positions of route sides, before and after inclinations filtering.
        public Vector3[] routeLeftPositions;
        public Vector3[] routeRightPositions;
        /// <summary>
        /// Edge points placed only from trajectory, orientation and width, before any terrain
        /// fitting; height offsets are measured against these.
        /// </summary>
        public Vector3[] routeLeftPositionsOriginal;
        public Vector3[] routeRightPositionsOriginal;
        /// <summary>
        /// The y of the originals kept as separate arrays, which the interpolating
        /// FindBestTrajectoryPointsOnFrame returns.
        /// </summary>
        public float[] routeLeftPositionsOriginalY;
        public float[] routeRightPositionsOriginalY;
        /// <summary>
        /// When true, queries read the smoothed edges instead of the fitted ones; the exact-frame
        /// queries also require CopyTerrainAndOffsetToTrajectory mode.
        /// </summary>
        public Boolean smoothingEnabled = true;
        public Vector3[] routeLeftPositionsSmoothed;
        public Vector3[] routeRightPositionsSmoothed;

        /// <summary>
        /// One intersector per terrain model; AddMesh stops a model from being wrapped twice.
        /// </summary>
        public List<ModelIntersector> modelIntersectors = new List<ModelIntersector>();
        /// <summary>
        /// Lane-width key points, read in list order by UpdateRouteWidths, which walks them as if
        /// they ascend by Frame.
        /// </summary>
        public List<ARLaneWidthModel> sortedKeyPoints = new List<ARLaneWidthModel>();

        /// <summary>
        /// Generated hole objects, keyed by the frame where each hole starts, so that FillHoles can
        /// destroy the ones in a range before rebuilding and ChangeMaterialsToHoles can restyle
        /// them.
        /// </summary>
        private List<(int, GameObject)> Pathholes = new List<(int, GameObject)>();

        /// <summary>
        /// How terrain heights feed the output: None leaves the edges unfitted, CopyTerrain takes
        /// the terrain hits as they are, and the offset mode shifts the hits so the terrain level
        /// at the trajectory matches the trajectory height.
        /// </summary>
        public enum TrajectoryModeType
        {
            None = 0,
            CopyTerrain = 1,
            CopyTerrainAndOffsetToTrajectory = 2
        };
        public TrajectoryModeType TrajectoryMode = TrajectoryModeType.CopyTerrainAndOffsetToTrajectory;

        /// <summary>
        /// True from the first SetRouteParams until ClearAll; UpdateRoute throws while it is false.
        /// </summary>
        public bool RoutePrepared => prepared;
        private bool prepared = false;

        /// <summary>
        /// Toggles between None and the offset mode; CopyTerrain also switches to None. Edges
        /// already computed keep the mode they were built with until UpdateRoute runs again.
        /// </summary>
        public void SwitchTrajectoryMode()
        {
            if (TrajectoryMode == TrajectoryModeType.None)
            {
                TrajectoryMode = TrajectoryModeType.CopyTerrainAndOffsetToTrajectory;
            }
            else
            {
                TrajectoryMode = TrajectoryModeType.None; 
            }
        }

        /// <summary>
        /// Delete all computed data.
        /// </summary>
        public void ClearAll()
        {
            prepared = false;
            modelIntersectors.Clear();
            sortedKeyPoints.Clear();
            this.route = null;
            routePositions = null;
            trajectoryGrid = null;
            routeOrientations = null;
            routeWidths = null;
            routeInclinationsLeft = null;
            routeInclinationsRight = null;
            routeInclinationsSmoothedLeft = null;
            routeInclinationsSmoothedRight = null;
            routeSegmentSqrMagnitudes = null;
            routeErrors = null;
            routeMeshErrors = null;
            routeLeftPositions = null;
            routeRightPositions = null;
            routeLeftPositionsOriginal = null;
            routeRightPositionsOriginal = null;
            routeLeftPositionsOriginalY = null;
            routeRightPositionsOriginalY = null;
            routeLeftPositionsSmoothed = null;
            routeRightPositionsSmoothed = null;
        }

        /// <summary>
        /// Find vertices that appear multiple times in each model.
        /// </summary>
        public void FindVertexDuplicities()
        {
            foreach (ModelIntersector mi in modelIntersectors)
                mi.FindDuplicities(0.01f);
        }

        /// <summary>
        /// Wraps a terrain model in a ModelIntersector unless an existing one already refers to the
        /// same model, so repeated calls for one model add nothing.
        /// </summary>
        public void AddMesh(ARModel model)
        {
            foreach (ModelIntersector mi in modelIntersectors)
                if (mi.model == model)
                    return;
            ModelIntersector m = new ModelIntersector(model);
            modelIntersectors.Add(m);
        }

        /// <summary>
        /// Update chunk start frames according to the current site start frame and delta.
        /// </summary>
        /// <param name="videoSync"></param>
        public void UpdateChunkStartFrames(IVideoSync videoSync)
        {
            foreach (ModelIntersector mi in modelIntersectors)
                mi.UpdateChunkStartFrame(videoSync);
        }

        /// <summary>
        /// Merge nearby chunk frame ranges to reduce consequent small holes.
        /// </summary>
        /// <param name="maxDistance"></param>
        public void MergeNearChunkFrameRanges(int maxDistance)
        {
            foreach (ModelIntersector mi in modelIntersectors)
                mi.frameRanges.MergeNearRanges(maxDistance);
        }

        /// <summary>
        /// Write start frames of chunks to the Unity log.
        /// </summary>
        /// <param name="videoSync"></param>
        public void LogChunkFrameRanges(IVideoSync videoSync)
        {
            // Also renames each chunk's instance after its index. The frame shown comes from the
            // chunk data when valid; otherwise videoSync converts the chunk's distance to a frame.
            for (int i = 0; i < modelIntersectors.Count; i++)
            {
                ModelIntersector m = modelIntersectors[i];
                ARObjectData ad = m.model.Data;
                float frame = ad.IsFrameValid() ? ad.Frame : videoSync.GetVideoFrameAtDistance(ad.Distance);
                if (m.model.Instance != null)
                    m.model.Instance.name = string.Format("chunk_segment {0}", i);
                Debug.Log(string.Format("abc: Chunk {0}  isFrameValid: {1} Frame: {2} Ranges: {3}", i, ad.IsFrameValid(), frame, m.frameRanges.ToString()));
            }
        }

        /// <summary>
        /// Saves only the first chunk whose ArName matches; when none matches, nothing happens.
        /// </summary>
        public void SaveChunkMesh(string arName, string localPath)
        {
            foreach (ModelIntersector mi in modelIntersectors)
                if (mi.model.Data.ArName == arName)
                {
                    mi.SaveChunkMesh(localPath);
                    return;
                }
        }

        /// <summary>
        /// Initial set of params will give us the route reference shared by all other params.
        /// </summary>
        /// <param name="route"></param>
        public void SetRouteParams(ARRoute route, List<ARLaneWidthModel> sortedKeyPoints)
        {
            // Only the first call after construction or ClearAll stores the route and builds the
            // trajectory. Later calls keep the old route and replace only the key points, so
            // switching routes needs ClearAll first.
            if (!prepared)
            {
                prepared = true;
                this.route = route;
                UpdateTrajectory();
            }
            // The list is kept by reference, so changes the caller makes later show up in the next
            // UpdateRouteWidths.
            this.sortedKeyPoints = sortedKeyPoints;
        }

        /// <summary>
        /// Updates route borders and incliantions.
        /// </summary>
        public void UpdateRoute(FrameRanges frameRanges)
        {
            if (!prepared)
                throw new Exception("Route not prepared.");
            foreach (Tuple<int,int> pair in frameRanges.ranges)
            {
                int first = pair.Item1;
                int last = pair.Item2;
                // Each inclusive range runs the whole pipeline before the next range starts. The
                // order matters: sides need widths, inclinations need sides, smoothing needs
                // inclinations, and smoothed positions need both kinds of angle.
                UpdateRouteWidths(first, last);
                UpdateRouteSides(first, last);
                PositionsToInclinations(first, last);
                SmoothInclinations(first, last);
                InclinationsToSmoothedPositions(first, last);
            }
        }

        /// <summary>
        /// Returns a height offset and a pitch rotation for an object at posObj. Frames past the
        /// end are clamped to the last frame; a missing route or None mode gives zero and identity.
        /// </summary>
        public (float, Quaternion) VerticalOffsetAndRotationOnTrajectory(float frame, Vector3 posObj, Quaternion rotObj, 
            Quaternion rotObj2, (float, float) laneWidth, float xOffset)
        {
            if (route == null)
                return (0, Quaternion.identity);
            int frameCount = route.FrameCount;
            if (frame > frameCount - 1)
                frame = frameCount - 1;
            switch (TrajectoryMode)
            {
                case TrajectoryModeType.CopyTerrain:
                    float front = 0.56f; // half of the bicycle standard length
                    float back = 0.5f;
                    // The two probes, 0.56 ahead and 0.5 behind along rotObj2, are 1.06 apart; fw
                    // = 0.5/1.06 ≈ 0.47 and ft = 0.56/1.06 ≈ 0.53.
                    float all = front + back;
                    float fw = back / all;
                    float ft = front / all;
                    Vector3 posFront = posObj + (rotObj2 * (front * Vector3.forward)); // nudge objects in front of trainer so that there is less side slide
                    Vector3 posBack = posObj - (rotObj2 * (back * Vector3.forward)); // nudge objects in back of trainer so that there is less side slide
                    // The frame is truncated to a whole frame here, so a fractional frame uses the
                    // earlier one.
                    float  offsetFront = VerticalOffsetOnTrajectory((int)frame, posFront, rotObj, laneWidth, xOffset);
                    float offsetBack = VerticalOffsetOnTrajectory((int)frame, posBack, rotObj, laneWidth, xOffset);
                    // Pitch from the height difference over the probe spacing: a front offset 0.1
                    // above the back gives atan2(-0.1, 1.06) ≈ -0.094 rad, which 57.29578 converts
                    // to degrees about the x axis.
                    float rot = Mathf.Atan2(offsetBack - offsetFront, all);
                    // Blends the two probe offsets, with the front offset weighted by fw and the
                    // back offset by ft.
                    return (offsetFront * fw + offsetBack * ft,
                        Quaternion.AngleAxis(rot * 57.29578f, Vector3.right));
                case TrajectoryModeType.CopyTerrainAndOffsetToTrajectory:
                    // This mode ignores the object pose and reads the precomputed edges at the
                    // fractional frame.
                    return (VerticalOffsetOnTrajectory(frame, xOffset), Quaternion.identity);
                default:
                    return (0, Quaternion.identity);
            }
        }

        /// <summary>
        /// Height offset at a fractional frame and at lateral offset xOffset from the trajectory,
        /// taken from the precomputed edges: the difference between used and original edge heights,
        /// interpolated across the lane. Returns 0 until UpdateRoute has produced edges.
        /// </summary>
        public float VerticalOffsetOnTrajectory(float frame, float xOffset)
        {
            if (route == null)
                return 0;
            if (routeLeftPositionsOriginal == null)
                return 0f;

            // Splits the frame into two neighbouring indices and a fraction; for example, 3.25
            // gives 3, 4 and 0.25. Out-of-range frames clamp to the first or last pair with t at 0
            // or 1, which needs at least two frames.
            int i0 = Mathf.FloorToInt(frame);
            int i1 = i0 + 1;
            float t = frame - i0;
            if (i0 < 0)
            { i0 = 0; i1 = 1; t = 0; }
            else if (i1 >= route.FrameCount)
            { i0 = route.FrameCount - 2; i1 = route.FrameCount - 1; t = 1; }

            FindBestTrajectoryPointsOnFrame(i0, i1, t,
                out Vector3 traj, out Vector3 left, out Vector3 right,
                out float leftOffsetY, out float rightOffsetY,
                out float leftOffset, out float rightOffset);
            float originalY = LerpUnclamped.LerpF(routeLeftPositionsOriginal[i0].y, routeLeftPositionsOriginal[i1].y, t);
            float originalY1 = LerpUnclamped.LerpF(routeRightPositionsOriginal[i0].y, routeRightPositionsOriginal[i1].y, t);
            // Lateral position as a fraction of the lane, measured from the left edge: widths (1,
            // 0.5) and xOffset 0 give u = 1/1.5 ≈ 0.67.
            float u = (xOffset + leftOffset) / (leftOffset + rightOffset);
            return LerpUnclamped.LerpF(left.y - originalY, right.y - originalY1, u);
        }

        /// <summary>
        /// Probes the terrain at the lane edges around posObj: laneWidth.Item1 to the left and
        /// laneWidth.Item2 to the right along rotObj. Returns 0 in None mode or when either probe
        /// has no hit; otherwise returns the terrain-minus-probe height difference interpolated
        /// across the lane at xOffset.
        /// </summary>
        private float VerticalOffsetOnTrajectory(int frame, Vector3 posObj, Quaternion rotObj, (float, float) laneWidth, float xOffset)
        {
            Vector3 startPointLeft = posObj + rotObj * Vector3.left * laneWidth.Item1;
            Vector3 startPointRight = posObj - rotObj * Vector3.left * laneWidth.Item2;
            Vector3 objLeft = startPointLeft;
            Vector3 objRight = startPointRight;
            if (!FindBestTrajectoryPoints(frame, posObj, ref objLeft, ref objRight))
                return 0;
            float u = (xOffset + laneWidth.Item1) / (laneWidth.Item1 + laneWidth.Item2);
            return LerpUnclamped.LerpF(objLeft.y - startPointLeft.y, objRight.y - startPointRight.y, u);
        }

        /// <summary>
        /// On success, replaces left and right with the terrain hits at those points and returns
        /// true. Returns false and leaves both unchanged in None mode or when either hit is
        /// missing.
        /// </summary>
        private bool FindBestTrajectoryPoints(int frame, Vector3 center, ref Vector3 left, ref Vector3 right)
        {
            if (TrajectoryMode == TrajectoryModeType.None)
                return false;
            if (!FindVerticalIntersection(frame, left, out Vector3 left1, out ARModel ml) ||
                !FindVerticalIntersection(frame, right, out Vector3 right1, out ARModel mr))
                return false;

            // if mode == copy vertical, the centerline offset is replaced and then used to align left and right borders
            if (TrajectoryMode != TrajectoryModeType.CopyTerrain)
            {
                // u is the centre's distance from left as a fraction of the edge-to-edge distance.
                // The terrain level at that fraction is moved to center.y, and both hits shift by
                // the same amount, so the slope across the lane is kept.
                Vector3 diffLe = center - left;
                Vector3 diffRi = right - left;
                float u = diffLe.magnitude / diffRi.magnitude;
                float yLev = LerpUnclamped.LerpF(left1.y, right1.y, u);
                float yDiff = center.y - yLev;
                left1.y += yDiff;
                right1.y += yDiff;
            }
            left = left1;
            right = right1;
            return true;
        }

        /// <summary>
        /// Creates a new Material on every call: a gray Standard material with a fixed render queue
        /// when holes are visible, otherwise one using the ShadowReceiver shader.
        /// </summary>
        private Material GetHoleMaterial()
        {
            if (visibleHoles)
                return new Material(Shader.Find(ShaderVisibleRef)) { color = Color.gray, renderQueue = 1997 };
            else
                return new Material(Shader.Find(ShaderRef));
        }

        /// <summary>
        /// Does nothing when visibility is unchanged; otherwise all live holes share one new
        /// material. Entries whose GameObject has been destroyed compare equal to null in Unity and
        /// are skipped.
        /// </summary>
        public void ChangeMaterialsToHoles(bool visibility)
        {
            if (visibleHoles == visibility)
                return;
            visibleHoles = visibility;
            Material mat = GetHoleMaterial();
            for (int i = 0; i < Pathholes.Count; i++)
                if (Pathholes[i].Item2 != null)
                    Pathholes[i].Item2.GetComponent<Renderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// True if any frame from 'from' to 'to', both inclusive, is flagged in routeMeshErrors;
        /// both bounds must be valid indices.
        /// </summary>
        public bool MeshHasHoles(int from, int to)
        {
            for (int i = from; i <= to; i++)
                if (routeMeshErrors[i])
                    return true;
            return false;
        }

        /// <summary>
        /// Rebuilds hole meshes for the mesh-error spans in frames from..to. chunks is walked
        /// forward one chunk at a time, so the list is treated as ordered by frame, and each hole
        /// is parented to the chunk that was current when it opened.
        /// </summary>
        public void FillHoles(int from, int to, List<ChunkData> chunks)
        {
            Mesh tempMesh;
            bool errorStarted = false;
            List<int> holeStart = new List<int>();
            List<int> holeEnd = new List<int>();
            List<int> chunkLevels = new List<int>();
            int cLevel = 0;
            // First drops the holes that start inside the range, so a rebuild does not duplicate
            // them; i-- keeps the index on the element that moved into the removed slot.
            for (int i = 0; i < Pathholes.Count; i++)
                if (Pathholes[i].Item1 >= from && Pathholes[i].Item1 <= to)
                {
                    if (Pathholes[i].Item2 != null)
                        UnityEngine.Object.Destroy(Pathholes[i].Item2);
                    Pathholes.RemoveAt(i--);
                }
            Material matHole = GetHoleMaterial();
            // Moves cLevel past each leading chunk for which FrameIsBeforeEnd(from) is false; if
            // every chunk is skipped, cLevel ends at chunks.Count.
            for (; cLevel < chunks.Count && !chunks[cLevel].modelIntersector.frameRanges.FrameIsBeforeEnd(from); cLevel++) ;
            for (int i = from; i <= to; i++)
            {
                // A change in the error flag opens or closes a hole: opening records the start
                // frame and the current chunk, and closing records the end frame.
                if (errorStarted != routeMeshErrors[i])
                {
                    if (errorStarted)
                        holeEnd.Add(i);
                    else
                    {
                        chunkLevels.Add(cLevel);
                        holeStart.Add(i);
                    }
                    errorStarted = routeMeshErrors[i];
                }
                else if (cLevel < chunks.Count - 1 && !chunks[cLevel].modelIntersector.frameRanges.FrameIsBeforeEnd(i))
                {
                    cLevel++;
                    if (errorStarted)
                    {
                        holeEnd.Add(i);
                        errorStarted = false;
                    }
                }
            }
            // Holes still open at 'to' end at 'to'.
            while (holeEnd.Count < holeStart.Count)
                holeEnd.Add(to);
            while (chunkLevels.Count < holeStart.Count)
                chunkLevels.Add(chunks.Count - 1);
            for (int i = 0; i < holeStart.Count; i++)
            {
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                var normals = new List<Vector3>();

                // Pads each hole by 3 frames on both sides so the patch overlaps its surroundings;
                // frame 0 and indices past the last frame are skipped inside the loop.
                int padding = 3;
                int from0 = Mathf.Max(0, holeStart[i] - padding);
                int upto = Mathf.Min(routeLeftPositions.Length, holeEnd[i] + padding);
                for (int j = from0; j <= upto; j++)
                {
                    if (j == 0 || j >= routeLeftPositions.Length)
                        continue;
                    Vector2 width = routeWidths[j];
                    // Each row is two surface points 2 units beyond the lane edges, from
                    // VectorUtils.GetPointOnSurface with a negative offset on the left and a
                    // positive one on the right.
                    var leftOffset = width.x + 2;
                    var rightOffset = width.y + 2;
                    Vector3 vertL = VectorUtils.GetPointOnSurface(j, -leftOffset, route);
                    Vector3 vertR = VectorUtils.GetPointOnSurface(j, rightOffset, route);
                    vertices.Add(vertL);
                    vertices.Add(vertR);
                    normals.Add(Vector3.up);
                    normals.Add(Vector3.up);
                }
                // Rows are consecutive vertex pairs, left at even and right at odd indices. Each
                // pair of rows becomes two triangles; for example, rows 0-1 and 2-3 give (0,2,1)
                // and (1,2,3). Fewer than two rows produce no triangles and no object.
                for (int j = 0; j < vertices.Count - 3; j += 2)
                {
                    triangles.Add(j);
                    triangles.Add(j + 2);
                    triangles.Add(j + 1);

                    triangles.Add(j + 1);
                    triangles.Add(j + 2);
                    triangles.Add(j + 3);
                }
                if (triangles.Count > 0)
                {
                    // All UVs are zero and every normal points up.
                    tempMesh = new Mesh
                    {
                        vertices = vertices.ToArray(),
                        triangles = triangles.ToArray(),
                        normals = normals.ToArray(),
                        uv = new Vector2[vertices.Count]
                    };
                    var hole = new GameObject("pathole " + i.ToString());
                    hole.AddComponent<MeshFilter>().mesh = tempMesh;
                    MeshRenderer holeRenderer = hole.AddComponent<MeshRenderer>();
                    holeRenderer.sharedMaterial = matHole;
                    holeRenderer.shadowCastingMode = ShadowCastingMode.Off;

                    // The collider shares the render mesh.
                    MeshCollider meshCollider = hole.AddComponent<MeshCollider>();
                    meshCollider.sharedMesh = tempMesh;

                    hole.layer = ARConstants.AREnvironmentLayer;
                    // As a child of the chunk instance, the hole moves with that chunk and is
                    // destroyed with it; its localPosition is reset to zero after parenting.
                    hole.transform.parent = chunks[chunkLevels[i]].model.Instance.transform;
                    hole.transform.localPosition = Vector3.zero;
                    // Keyed by the hole's start frame, which the removal step at the top of
                    // FillHoles checks against its range.
                    Pathholes.Add((holeStart[i], hole));
                }
            }
        }

        /// <summary>
        /// Fractional-frame entry point: clamps and splits the frame the same way
        /// VerticalOffsetOnTrajectory does, then interpolates between the two frames.
        /// </summary>
        public void FindBestTrajectoryPointsOnFrame(
            float frame, out Vector3 routePos, out Vector3 routeLeftPos, out Vector3 routeRightPos,
            out float routeLeftPosOriginalY, out float routeRightPosOriginalY, out float routeLeftOffset, out float routeRightOffset)
        {
            int i0 = Mathf.FloorToInt(frame);
            int i1 = i0 + 1;
            float t = frame - i0;
            if (i0 < 0)
            { i0 = 0; i1 = 1; t = 0; }
            else if (i1 >= route.FrameCount)
            { i0 = route.FrameCount - 2; i1 = route.FrameCount - 1; t = 1; }
            FindBestTrajectoryPointsOnFrame(i0, i1, t, out routePos, out routeLeftPos, out routeRightPos,
                out routeLeftPosOriginalY, out routeRightPosOriginalY, out routeLeftOffset, out routeRightOffset);
        }
        /// <summary>
        /// Interpolates trajectory, widths, edges and original edge heights between index0 and
        /// index1 at t. Edges come from the smoothed arrays whenever smoothingEnabled is set,
        /// whatever the mode. In CopyTerrain mode the returned trajectory point moves onto the line
        /// between the edges at fraction left/(left+right); widths (1, 0.5) put it two thirds of
        /// the way from the left edge.
        /// </summary>
        public void FindBestTrajectoryPointsOnFrame(int index0, int index1, float t, out Vector3 routePos, out Vector3 routeLeftPos, out Vector3 routeRightPos, 
            out float routeLeftPosOriginalY, out float routeRightPosOriginalY, out float routeLeftOffset, out float routeRightOffset)
        {
            routePos = LerpUnclamped.LerpV3(routePositions[index0], routePositions[index1], t);
            Quaternion.Lerp(routeOrientations[index0], routeOrientations[index1], t);
            Vector2 width = LerpUnclamped.LerpV2(routeWidths[index0], routeWidths[index1], t);
            routeLeftOffset = width.x;
            routeRightOffset = width.y;
            if (smoothingEnabled)
            {
                routeLeftPos = LerpUnclamped.LerpV3(routeLeftPositionsSmoothed[index0], routeLeftPositionsSmoothed[index1], t);
                routeRightPos = LerpUnclamped.LerpV3(routeRightPositionsSmoothed[index0], routeRightPositionsSmoothed[index1], t);
            }
            else
            {
                routeLeftPos = LerpUnclamped.LerpV3(routeLeftPositions[index0], routeLeftPositions[index1], t);
                routeRightPos = LerpUnclamped.LerpV3(routeRightPositions[index0], routeRightPositions[index1], t);
            }
            routeLeftPosOriginalY = LerpUnclamped.LerpF(routeLeftPositionsOriginalY[index0], routeLeftPositionsOriginalY[index1], t);
            routeRightPosOriginalY = LerpUnclamped.LerpF(routeRightPositionsOriginalY[index0], routeRightPositionsOriginalY[index1], t);
            if (TrajectoryMode == TrajectoryModeType.CopyTerrain)
            {
                routePos = LerpUnclamped.LerpV3(routeLeftPos, routeRightPos,
                    routeLeftOffset / (routeLeftOffset + routeRightOffset));
            }
        }

        /// <summary>
        /// Height of the used edges above the unfitted originals at one whole frame; smoothed edges
        /// are used only with smoothing on and in the offset mode.
        /// </summary>
        public void VerticalOffsetsOnTrajectoryOnExactFrame(int index, out float leftOffset, out float rightOffset)
        {
            Vector3 routeLeftPos;
            Vector3 routeRightPos;
            if (smoothingEnabled && TrajectoryMode == TrajectoryModeType.CopyTerrainAndOffsetToTrajectory)
            {
                routeLeftPos = routeLeftPositionsSmoothed[index];
                routeRightPos = routeRightPositionsSmoothed[index];
            }
            else
            {
                routeLeftPos = routeLeftPositions[index];
                routeRightPos = routeRightPositions[index];
            }
            leftOffset = routeLeftPos.y - routeLeftPositionsOriginal[index].y;
            rightOffset = routeRightPos.y - routeRightPositionsOriginal[index].y;
        }

        /// <summary>
        /// Whole-frame form of FindBestTrajectoryPointsOnFrame without the original heights; it
        /// picks smoothed edges by the same rule as VerticalOffsetsOnTrajectoryOnExactFrame.
        /// </summary>
        public void FindBestTrajectoryPointsOnExactFrame(int index, out Vector3 routePos, out Vector3 routeLeftPos, out Vector3 routeRightPos, out float routeLeftOffset, out float routeRightOffset)
        {
            routePos = routePositions[index];
            _ = routeOrientations[index];
            Vector2 width = routeWidths[index];
            routeLeftOffset = width.x;
            routeRightOffset = width.y;
            if (smoothingEnabled && TrajectoryMode == TrajectoryModeType.CopyTerrainAndOffsetToTrajectory)
            {
                routeLeftPos = routeLeftPositionsSmoothed[index];
                routeRightPos = routeRightPositionsSmoothed[index];
            }
            else
            {
                routeLeftPos = routeLeftPositions[index];
                routeRightPos = routeRightPositions[index];
            }
            if (TrajectoryMode == TrajectoryModeType.CopyTerrain)
            {
                routePos = LerpUnclamped.LerpV3(routeLeftPos, routeRightPos,
                    routeLeftOffset / (routeLeftOffset + routeRightOffset));
            }
        }

        /// <summary>
        /// Finds a vertical terrain hit at startPoint among the intersectors whose frame window is
        /// near 'frame' and whose boundary contains the point. minDistance is passed by reference
        /// through every call, so each model compares against the best found so far; the reported
        /// intersector is the last one whose call returned true.
        /// </summary>
        public bool FindVerticalIntersection(int frame, Vector3 startPoint, out Vector3 intersectionPoint, out ModelIntersector modelIntersector)
        {
            intersectionPoint = Vector3.zero;
            modelIntersector = null;
            float minDistance = float.MaxValue;
            bool result = false;
            for (int i = 0; i < modelIntersectors.Count; i++)
            {
                ModelIntersector m = modelIntersectors[i];
                if (m.IsNearStartFrameOrFrameRanges(frame) && m.boundary.Contains(startPoint))
                    if (m.FindVerticalIntersection(startPoint, ref minDistance, ref intersectionPoint))
                    {
                        modelIntersector = m;
                        result = true;
                    }
            }
            return result;
        }

        /// <summary>
        /// Same search as the public overload, except that it reports the ARModel and tests the
        /// boundary before the frame.
        /// </summary>
        private bool FindVerticalIntersection(int frame, Vector3 startPoint, out Vector3 intersectionPoint, out ARModel model)
        {
            intersectionPoint = Vector3.zero;
            float minDistance = float.MaxValue;
            bool result = false;
            model = null;
            for (int i = 0; i < modelIntersectors.Count; i++)
            {
                ModelIntersector m = modelIntersectors[i];
                if (m.boundary.Contains(startPoint) && m.IsNearStartFrameOrFrameRanges(frame) && m.FindVerticalIntersection(startPoint, ref minDistance, ref intersectionPoint))
                {
                    result = true;
                    model = m.model;
                }
            }
            return result;
        }
        /// <summary>
        /// Needs route set and is called from SetRouteParams. Arrays are reallocated only when the
        /// frame count has changed; then each frame gets one position and one orientation from the
        /// route.
        /// </summary>
        private void UpdateTrajectory()
        {
            int n = route.FrameCount;
            if (routePositions == null || routePositions.Length != n)
                routePositions = new Vector3[n];
            if (routeOrientations == null || routeOrientations.Length != n)
                routeOrientations = new Quaternion[n];
            if (routeSegmentSqrMagnitudes == null || routeSegmentSqrMagnitudes.Length != n)
                routeSegmentSqrMagnitudes = new float[n];
            if (routeErrors == null || routeErrors.Length != n)
                routeErrors = new bool[n];
            if (routeMeshErrors == null || routeMeshErrors.Length != n)
                routeMeshErrors = new bool[n];
            for (int i = 0; i < n; i++)
            {
                routePositions[i] = route.GetMainRiderPosition(i);
                routeOrientations[i] = route.GetTrajectoryOrientationAt(i);
            }
            for (int i = 0; i < n - 1; i++)
            {
                Vector3 p = routePositions[i];
                Vector3 p1 = routePositions[i + 1];
                // Heights are dropped so the stored length is horizontal: a step from (0,5,0) to
                // (3,6,4) stores 9 + 16 = 25.
                p.y = 0; p1.y = 0;
                Vector3 pd = p1 - p;
                routeSegmentSqrMagnitudes[i] = pd.sqrMagnitude;
            }
            // The grid is rebuilt from the new positions on every call rather than updated.
            trajectoryGrid = new TrajectoryGrid(routePositions);
        }

        /// <summary>
        /// Turns the fitted edges into cross-slope angles for frames fromFrame..toFrame, and makes
        /// sure the smoothed arrays exist for SmoothInclinations.
        /// </summary>
        private void PositionsToInclinations(int fromFrame, int toFrame)
        {
            if (routeInclinationsLeft == null || routeInclinationsLeft.Length != route.FrameCount)
                routeInclinationsLeft = new float[route.FrameCount];
            if (routeInclinationsRight == null || routeInclinationsRight.Length != route.FrameCount)
                routeInclinationsRight = new float[route.FrameCount];

            if (routeInclinationsSmoothedLeft == null || routeInclinationsSmoothedLeft.Length != route.FrameCount)
                routeInclinationsSmoothedLeft = new float[route.FrameCount];
            if (routeInclinationsSmoothedRight == null || routeInclinationsSmoothedRight.Length != route.FrameCount)
                routeInclinationsSmoothedRight = new float[route.FrameCount];

            for (int i = fromFrame; i <= toFrame; i++)
            {
                Vector3 trajectory = routePositions[i];
                Vector3 left = routeLeftPositions[i];
                Vector3 right = routeRightPositions[i];
                float h; float inc;
                // A right edge 0.1 above the trajectory at a horizontal distance of 0.5 gives
                // atan2(0.1, 0.5) ≈ 0.197 rad.
                h = right.y - trajectory.y;
                Vector2 horDiff = new Vector2(right.x - trajectory.x, right.z - trajectory.z);
                float hor = horDiff.magnitude;
                inc = Mathf.Atan2(h, hor);
                routeInclinationsRight[i] = inc;
                // The left side uses trajectory minus left, so a left edge lower than the
                // trajectory gives a positive angle, the same sign the right side gives for ground
                // rising to the right.
                h = trajectory.y - left.y;
                horDiff = new Vector2(trajectory.x - left.x, trajectory.z - left.z);
                hor = horDiff.magnitude;
                inc = Mathf.Atan2(h, hor);
                routeInclinationsLeft[i] = inc;
            }
        }

        private void FilterInclinations(int fromFrame, int toFrame)
        {
            for (int i = fromFrame; i <= toFrame; i++)
                if (Mathf.Abs(routeInclinationsLeft[i]) > 15 * Mathf.PI / 180 || Mathf.Abs(routeInclinationsRight[i]) > 15 * Mathf.PI / 180)
                    routeErrors[i] = true;

            float toleranceStart = 0.5f * Mathf.PI / 180;
            float tolerance = toleranceStart;
            float incLeft = 0;
            float incRight = 0;
            //find first non-error inclination
            for (int i = fromFrame; i >= 0; i--)
                if (routeErrors[i] == false)
                {
                    fromFrame = i;
                    incLeft = routeInclinationsLeft[i];
                    incRight = routeInclinationsRight[i];
                    break;
                }

            for (int i = fromFrame; i <= toFrame; i++)
            {
                if (routeErrors[i])
                {
                    tolerance *= 2f;
                    continue;
                }
                float iLeft = routeInclinationsLeft[i];
                float iRight = routeInclinationsRight[i];
                float diffLeft = Mathf.Abs(iLeft - incLeft);
                float diffRight = Mathf.Abs(iRight - incRight);
                if (diffLeft <= tolerance && diffRight <= tolerance)
                {
                    incLeft = iLeft;
                    incRight = iRight;
                    tolerance = toleranceStart;
                    continue;
                }
                else
                {
                    routeErrors[i] = true;
                    tolerance = toleranceStart * 2;
                    continue;
                }
            }
        }

        private void FillInclinationGaps(int fromFrame, int toFrame)
        {
            for (int i = fromFrame; i <= toFrame; i++)
                if (routeErrors[i])
                    i = FillOneGap(i);
        }

        private int FillOneGap(int gapStart)
        {
            int gapEnd = -1;
            float incLeftE = 0;
            float incRightE = 0;
            for (int i = gapStart + 1; i < route.FrameCount; i++)
            {
                if (routeErrors[i] == false)
                {
                    gapEnd = i;
                    incLeftE = routeInclinationsLeft[i];
                    incRightE = routeInclinationsRight[i];
                    break;
                }
            }

            float incLeftS = 0;
            float incRightS = 0;
            for (int i = gapStart - 1; i >= 0; i--)
            {
                if (routeErrors[i] == false)
                {
                    gapStart = i;
                    incLeftS = routeInclinationsLeft[i];
                    incRightS = routeInclinationsRight[i];
                    break;
                }
            }

            for (int i = gapStart + 1; i <= gapEnd - 1; i++)
            {
                float u = (float)(i - gapStart) / (gapEnd - gapStart);
                routeInclinationsLeft[i] = LerpUnclamped.LerpF(incLeftS, incLeftE, u);
                routeInclinationsRight[i] = LerpUnclamped.LerpF(incRightS, incRightE, u);
                routeErrors[i] = false;
            }

            return gapEnd;
        }
        /// <summary>
        /// Box average of the raw angles over up to 101 frames centred on each frame. Indices below
        /// 0, and at toFrame or above, are left out, and n counts only the frames summed, so
        /// windows near the ends average fewer frames. Frames before fromFrame that are 0 or above
        /// are included.
        /// </summary>
        private void SmoothInclinations(int fromFrame, int toFrame)
        {
            const int inclWindow = 100;
            int weightFrame = inclWindow / 2;
            float left = 0;
            float right = 0;
            for (int i = fromFrame; i <= toFrame; i++)
            {
                left = 0; right = 0;
                int n = 0;
                for (int w = -weightFrame; w <= weightFrame; w++)
                {
                    int j = i + w;
                    if (j >= 0 && j < toFrame)
                    {
                        left += routeInclinationsLeft[j];
                        right += routeInclinationsRight[j];
                        n++;
                    }
                }
                routeInclinationsSmoothedLeft[i] = left / n;
                routeInclinationsSmoothedRight[i] = right / n;
            }
        }
        /// <summary>
        /// Rebuilds edge heights from the trajectory height and the angles, as height = tan(angle)
        /// × horizontal distance. Raw angles give back the fitted edge height, and averaged angles
        /// give the smoothed edges. Frames flagged in routeMeshErrors start from the unfitted
        /// originals.
        /// </summary>
        private void InclinationsToSmoothedPositions(int fromFrame, int toFrame)
        {
            if (routeLeftPositionsSmoothed == null || routeLeftPositionsSmoothed.Length != route.FrameCount)
                routeLeftPositionsSmoothed = new Vector3[route.FrameCount];
            if (routeRightPositionsSmoothed == null || routeRightPositionsSmoothed.Length != route.FrameCount)
                routeRightPositionsSmoothed = new Vector3[route.FrameCount];
            for (int i = fromFrame; i <= toFrame; i++)
            {
                float incLeft = routeInclinationsLeft[i];
                float incRight = routeInclinationsRight[i];
                float incLeftS = routeInclinationsSmoothedLeft[i];
                float incRightS = routeInclinationsSmoothedRight[i];
                Vector3 left;
                Vector3 right;
                if (routeMeshErrors[i])
                {
                    left = routeLeftPositionsOriginal[i];
                    right = routeRightPositionsOriginal[i];
                }
                else
                {
                    left = routeLeftPositions[i];
                    right = routeRightPositions[i];
                }
                Vector3 center = routePositions[i];
                Vector3 leftSmoothed = left;
                Vector3 rightSmoothed = right;

                float tanLeft = Mathf.Tan(incLeft);
                float tanRight = Mathf.Tan(incRight);
                float tanLeftS = Mathf.Tan(incLeftS);
                float tanRightS = Mathf.Tan(incRightS);

                Vector2 horDiff = new Vector2(right.x - center.x, right.z - center.z);
                float hor = horDiff.magnitude;
                // With tan 0.2 and a horizontal distance of 0.5, the right edge sits 0.1 above the
                // trajectory.
                float h = tanRight * hor;
                float hS = tanRightS * hor;
                right.y = center.y + h;
                rightSmoothed.y = center.y + hS;

                horDiff = new Vector2(center.x - left.x, center.z - left.z);
                hor = horDiff.magnitude;
                h = tanLeft * hor;
                hS = tanLeftS * hor;
                // The left height is subtracted, mirroring the sign used in
                // PositionsToInclinations.
                left.y = center.y - h;
                leftSmoothed.y = center.y - hS;

                routeLeftPositions[i] = left;
                routeRightPositions[i] = right;
                routeLeftPositionsSmoothed[i] = leftSmoothed;
                routeRightPositionsSmoothed[i] = rightSmoothed;
            }
        }

        /// <summary>
        /// Places both edges from trajectory, orientation and width and stores them as originals,
        /// then fits them to the terrain according to TrajectoryMode. The frame is flagged as an
        /// error when a hit is missing or lies 2 or more units off vertically.
        /// </summary>
        private void UpdateRouteSides(int fromFrame, int toFrame)
        {
            int n = route.FrameCount;
            if (routeLeftPositions == null || routeLeftPositions.Length != n)
                routeLeftPositions = new Vector3[n];
            if (routeRightPositions == null || routeRightPositions.Length != n)
                routeRightPositions = new Vector3[n];
            if (routeLeftPositionsOriginal == null || routeLeftPositionsOriginal.Length != n)
                routeLeftPositionsOriginal = new Vector3[n];
            if (routeRightPositionsOriginal == null || routeRightPositionsOriginal.Length != n)
                routeRightPositionsOriginal = new Vector3[n];
            if (routeLeftPositionsOriginalY == null || routeLeftPositionsOriginalY.Length != n)
                routeLeftPositionsOriginalY = new float[n];
            if (routeRightPositionsOriginalY == null || routeRightPositionsOriginalY.Length != n)
                routeRightPositionsOriginalY = new float[n];
            for (int i = fromFrame; i <= toFrame; i++)
            {
                Vector3 realCenter = routePositions[i];
                Quaternion rotObj = routeOrientations[i];
                Vector2 width = routeWidths[i];
                float laneLeft = width.x;
                float laneRight = width.y;
                // Vector3.left rotated by the frame orientation points to the rider's left, so the
                // left edge sits width.x that way and the right edge width.y the opposite way.
                Vector3 realLeft = realCenter + rotObj * Vector3.left * laneLeft;
                Vector3 realRight = realCenter - rotObj * Vector3.left * laneRight;
                routeLeftPositionsOriginal[i] = realLeft;
                routeRightPositionsOriginal[i] = realRight;
                routeLeftPositionsOriginalY[i] = realLeft.y;
                routeRightPositionsOriginalY[i] = realRight.y;
                // if mode == none, the trainer is displayed without any offset to the virtual world
                if (TrajectoryMode == TrajectoryModeType.None)
                {
                    routeLeftPositions[i] = realLeft;
                    routeRightPositions[i] = realRight;
                    Vector3 left = realLeft;
                    Vector3 right = realRight;
                    // this is just to log differences and update FrameRange data
                    if (FindVerticalIntersection(i, realLeft, out left, out ModelIntersector ml) &&
                        FindVerticalIntersection(i, realRight, out right, out ModelIntersector mr))
                    {
                        // error, road bends too much
                        if (Mathf.Abs(left.y - realLeft.y) < 2 && Mathf.Abs(right.y - realRight.y) < 2)
                        {
                            // The frame is added to each intersector that gave a hit, only once
                            // when both edges hit the same one; MergeNearChunkFrameRanges and
                            // FillHoles later read these ranges.
                            ml?.frameRanges.AddIndex(i);
                            if (mr != null && mr != ml)
                                mr.frameRanges.AddIndex(i);
                            routeErrors[i] = false;
                            routeMeshErrors[i] = false;
                        }
                        else
                        {
                            routeErrors[i] = true;
                            routeMeshErrors[i] = true;
                        }
                    }
                    else
                    {
                        routeErrors[i] = true;
                        routeMeshErrors[i] = true;
                    }
                }
                else if (FindVerticalIntersection(i, realLeft, out Vector3 left, out ModelIntersector ml) &&
                    FindVerticalIntersection(i, realRight, out Vector3 right, out ModelIntersector mr))
                {
                    // error, road bends too much
                    if (Mathf.Abs(left.y - realLeft.y) < 2 && Mathf.Abs(right.y - realRight.y) < 2)
                    {
                        // Other modes keep the hits as edges only when both lie within 2 units;
                        // otherwise the unfitted edges are stored and the frame is flagged.
                        ml?.frameRanges.AddIndex(i);
                        if (mr != null && mr != ml)
                            mr.frameRanges.AddIndex(i);
                        routeErrors[i] = false;
                        routeMeshErrors[i] = false;

                        // if mode == copy vertical, the centerline offset is replaced and then used to align left and right borders
                        if (TrajectoryMode != TrajectoryModeType.CopyTerrain)
                        {
                            // laneLeft 1 and laneRight 0.5 give u ≈ 0.67; hits at 10.0 and 10.3
                            // level to 10.2 at that point, and a trajectory at 10.5 lifts both by
                            // 0.3, to 10.3 and 10.6.
                            float u = laneLeft / (laneLeft + laneRight);
                            float yLev = LerpUnclamped.LerpF(left.y, right.y, u);
                            float yDiff = realCenter.y - yLev;
                            left.y += yDiff;
                            right.y += yDiff;
                        }
                        routeLeftPositions[i] = left;
                        routeRightPositions[i] = right;
                    }
                    else
                    {
                        routeErrors[i] = true;
                        routeMeshErrors[i] = true;
                        // The unfitted edges are stored so that later steps still have positions
                        // for flagged frames.
                        routeLeftPositions[i] = realLeft;
                        routeRightPositions[i] = realRight;
                    }
                }
                else
                {
                    routeErrors[i] = true;
                    routeMeshErrors[i] = true;
                    routeLeftPositions[i] = realLeft;
                    routeRightPositions[i] = realRight;
                }
            }
        }
        /// <summary>
        /// Fills the widths for fromFrame..toFrame by linear interpolation between lane-width key
        /// points; with no key points, each frame gets (1, 0.5). c, cFr and cVal hold the key at or
        /// before the current frame (c = -1 when there is none, with cVal at that default); i0, iFr
        /// and iVal hold the next key.
        /// </summary>
        private void UpdateRouteWidths(int fromFrame, int toFrame)
        {
            int n = route.FrameCount;
            if (routeWidths == null || routeWidths.Length != n)
                routeWidths = new Vector2[n];
            if (sortedKeyPoints.Count == 0)
            {
                for (int j = fromFrame; j <= toFrame; j++)
                    routeWidths[j] = new Vector2(1f, 0.5f);
                return;
            }
            int c = -1;
            float cFr = 0; Vector2 cVal = new Vector2(1f, 0.5f);
            int i0 = 0;
            ARLaneWidthModel ld = sortedKeyPoints[i0];
            float iFr = ld.Frame; Vector2 iVal = new Vector2(ld.Left, ld.Right);
            // Moves to the last key at or before fromFrame, stopping at the final key even if it
            // is still before fromFrame.
            while (iFr <= fromFrame)
            {
                c = i0;
                cFr = iFr; cVal = iVal;
                if (i0 >= sortedKeyPoints.Count - 1)
                    break;
                i0++;
                ld = sortedKeyPoints[i0];
                iFr = ld.Frame; iVal = new Vector2(ld.Left, ld.Right);
            }
            int i = fromFrame;
            while (i <= toFrame)
            {
                // Frames up to the current key's frame take that key's value.
                if (i <= cFr)
                {
                    routeWidths[i] = cVal;
                    i++;
                    continue;
                }
                if (i <= iFr)
                {
                    // With no earlier key, frames after cFr take the first key's value instead of
                    // interpolating.
                    if (c == -1)
                        routeWidths[i] = iVal;
                    else
                    {
                        // Keys at frame 10 with (1, 0.5) and at frame 20 with (2, 1) give frame 15
                        // a fraction of 0.5 and a width of (1.5, 0.75).
                        float value = (i - cFr) / (iFr - cFr);
                        routeWidths[i] = LerpUnclamped.LerpV2(cVal, iVal, value);
                    }
                    i++;
                }
                else
                {
                    // Past the last key, every remaining frame keeps the last key's value.
                    // Otherwise the next key becomes current and the loop tries the same frame
                    // again.
                    if (i0 >= sortedKeyPoints.Count - 1)
                    {
                        routeWidths[i] = iVal;
                        i++;
                        continue;
                    }
                    c = i0;
                    cFr = iFr; cVal = iVal;
                    i0++;
                    ld = sortedKeyPoints[i0];
                    iFr = ld.Frame; iVal = new Vector2(ld.Left, ld.Right);
                }
            }
        }
    }
}
