/*
 * Edits the lane-width key points along an AR route and keeps the route's lane mesh in step with
 * them. Key points live in a dictionary by id and in a frame-sorted copy. That copy drives width
 * interpolation, serialization and the RouteTransformerManager calls that compute each frame's
 * left and right edge. The route is cut into fixed frame segments, each with its own mesh object.
 * Init must run first: the segments, video sync and prefab loader it sets are used by Update and
 * the geometry methods. Each Update then repositions marker instances and segments relative to the
 * camera offset and rebuilds only the segments near the current frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Route;
using Sydenor.TransformationTools;
using SydenorLib.AR;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Video;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sydenor.Backend.AR.Controller
{
    public class ARSceneLaneWidthControllerEditor
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
        
        /// <summary>
        /// Each route mesh segment covers this many frames. Neighbouring segments share their
        /// boundary frame.
        /// </summary>
        private const int FramesPerLaneGeometrySegment = 500;
        /// <summary>
        /// Frames after the current frame within which segments and marker instances are shown. A
        /// segment counts if any of its frames falls inside.
        /// </summary>
        private const int VisibilityFramesAhead = 800;
        /// <summary>
        /// Frames before the current frame within which segments and markers stay shown.
        /// </summary>
        private const int VisibilityFramesBehind = 100;
        
        public Action PointRemoved;
        /// <summary>
        /// Set by callers to request a full transformer and geometry refresh. Update consumes it
        /// and clears it after rebuilding.
        /// </summary>
        public bool NeedsRecalculateGeometry;
        
        private ARModelPrefabLoader prefabLoader;
        
        /// <summary>
        /// Authoritative key point store by id. Adding an existing id replaces the entry.
        /// </summary>
        private readonly Dictionary<Guid, ARLaneWidthModel> keyPoints = new Dictionary<Guid, ARLaneWidthModel>();
        /// <summary>
        /// Rebuilt as a new list on every change, ordered by Frame. A reference returned by
        /// GetKeyPoints keeps the order it had when it was taken.
        /// </summary>
        private List<ARLaneWidthModel> sortedKeyPoints = new List<ARLaneWidthModel>();
        /// <summary>
        /// Scratch list of segment indices to rebuild. UpdateRouteGeometryTransform clears and
        /// reuses it on each call.
        /// </summary>
        private List<int> tmpUpdateSegments = new List<int>();
        /// <summary>
        /// Preview point shown while editing. It is not in keyPoints, so Update never moves it and
        /// only the TempWidthPoint setter refreshes it.
        /// </summary>
        private ARLaneWidthModel tempWidthPoint;
        /// <summary>
        /// Width sampled a short distance ahead of the current frame on each Update. It defaults to
        /// the same (1.0, 0.5) that GetLaneWidth returns with no key points.
        /// </summary>
        public (float leftWidth, float rightWidth) CurrentLaneWidth { get; private set; } = (1.0f, 0.5f);
        public bool HelpersActive { get; set; } = true;

        public ARSceneLaneWidthControllerEditor(GameObject go)
        {
            this.go = go;
        }
        
        private GameObject go;
        public GameObject GameObject => go;
        private ARRoute route;
        private List<(int fromFrame, int toFrame, MeshFilter meshFilter)> routeGeometrySegments;
        
        private IVideoSync videoSync;
        private Vector3 cameraOffset;
        /// <summary>
        /// Stays 0 until the first Update. Geometry built in Init therefore treats segments whose
        /// start frame is below VisibilityFramesAhead as visible.
        /// </summary>
        private float currentFrame;
        /// <summary>
        /// True only during the Update call in which the offset differed from the previous one. It
        /// forces every marker to be repositioned.
        /// </summary>
        private bool cameraOffsetChanged;

        public void Init(ARModelPrefabLoader prefabLoader, ARRoute route, IVideoSync videoSync)
        {
            this.route = route;
            this.videoSync = videoSync;
            this.prefabLoader = prefabLoader;
            
            // Builds the segment objects and a first transformer pass. This needs route and
            // prefabLoader, so it must follow the assignments above.
            InitRouteGeometry();
        }

        public void Clean()
        {
            // The ids are copied first, because RemoveKeyPoint changes the dictionary and changing
            // it during enumeration would throw. Each removal re-sorts, rebuilds the visible
            // geometry and raises PointRemoved.
            foreach (var keyPoint in keyPoints.Values.ToList())
            {
                RemoveKeyPoint(keyPoint.Id);
            }
        }

        public void AddKeyPoint(ARLaneWidthModel keyPoint)
        {
            keyPoints[keyPoint.Id] = keyPoint;
            SortKeyPoints();
            UpdateRouteGeometry();
        }

        public ARLaneWidthModel ModifyKeyPoint(Guid id, ARLaneWidthModel newPointData)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown id.
            var point = keyPoints[id];
            // The incoming data takes the stored id, so the stored entry keeps matching its
            // dictionary key after Restore. The existing object is updated in place and returned.
            newPointData.Id = id;
            point.Restore(newPointData);
            
            SortKeyPoints();
            UpdateRouteGeometry();
            
            return point;
        }
        
        public ARLaneWidthModel GetKeyPoint(Guid id)
        {
            return keyPoints[id];
        }

        public ARLaneWidthModel TempWidthPoint
        {
            get => tempWidthPoint;
            set
            {
                // Four cases follow. With null to null nothing happens. Setting null clears a
                // preview and destroys its instance. A first value is adopted as the preview. A
                // later value is copied into the existing preview object.
                if (tempWidthPoint is null && value is null)
                {
                    return;
                }
                if (tempWidthPoint != null && value is null)
                {
                    if (tempWidthPoint.Instance != null)
                    {
                        tempWidthPoint.DestroyInstance();
                    }
                    tempWidthPoint = null;
                    return;
                }
                if (tempWidthPoint is null && value != null)
                {
                    tempWidthPoint = value;
                    
                    UpdateGeometry(tempWidthPoint);
                    if (tempWidthPoint.Instance != null)
                    {
                        // Colliders on the preview instance are disabled, so it takes no physics
                        // or raycast hits. This runs only when UpdateGeometry actually created an
                        // instance, which needs the point inside the visibility window.
                        tempWidthPoint.Instance
                            .GetComponentsInChildren<Collider>()
                            .ForEach(x => x.enabled = false);
                    }
                    return;
                }
                
                tempWidthPoint.Restore(value);
                UpdateGeometry(tempWidthPoint);
            }
        }

        public IReadOnlyCollection<ARLaneWidthModel> GetKeyPoints()
        {
            return sortedKeyPoints;
        }

        public bool RemoveKeyPoint(Guid id)
        {
            // Returns false and leaves all state untouched when the id is absent.
            if (!keyPoints.Remove(id, out var removed))
            {
                return false;
            }
            removed.DestroyInstance();
            SortKeyPoints();
            UpdateRouteGeometry();
            PointRemoved?.Invoke();
            return true;
        }

        /// <summary>
        /// Result is (left, right) despite the tuple names. Frames before the first key point or
        /// after the last take that point's widths. Between two points both sides are interpolated
        /// linearly.
        /// </summary>
        public (float width, float height) GetLaneWidth(float frame)
        {
            // With no key points there is nothing to interpolate, so the default widths are
            // returned.
            if (keyPoints.Count == 0)
            {
                return (1.0f, 0.5f);
            }

            if (frame <= sortedKeyPoints[0].GetCorrectFrame())
            {
                return (sortedKeyPoints[0].Left, sortedKeyPoints[0].Right);
            }

            // Reaching index i means frame is at or after point i-1. So when frame is below point
            // i, the divisor in lerpValue is positive. Example: points at frame 100 (1.0, 0.5) and
            // 200 (2.0, 1.5) at frame 150 give lerpValue 0.5 and widths (1.5, 1.0).
            for (var i = 1; i < sortedKeyPoints.Count; i++)
            {
                if (frame < sortedKeyPoints[i].GetCorrectFrame())
                {
                    var point1 = sortedKeyPoints[i - 1];
                    var point2 = sortedKeyPoints[i];
                    var lerpValue = (frame - point1.GetCorrectFrame()) / (point2.GetCorrectFrame() - point1.GetCorrectFrame());
                    return (Mathf.Lerp(point1.Left, point2.Left, lerpValue), Mathf.Lerp(point1.Right, point2.Right, lerpValue));
                }
            }

            return (sortedKeyPoints.Last().Left, sortedKeyPoints.Last().Right);
        }

        public void Update(Vector3 cameraOffset, float currentFrame)
        {
            // Compared before the field is overwritten, so UpdateGeometry and UpdateTransform see
            // whether the camera moved since the previous call.
            cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;
            this.currentFrame = currentFrame;
            
            // The width is sampled at the frame lying 8 distance units past the current frame's
            // distance, not at the current frame itself.
            var aheadDistance = videoSync.GetDistanceForVideoFrame(currentFrame) + 8.0f;
            CurrentLaneWidth = GetLaneWidth(videoSync.GetVideoFrameAtDistance(aheadDistance));

            // Transformers are refreshed before markers and segments are positioned, so those
            // steps read the updated trajectory data.
            if (NeedsRecalculateGeometry)
            {
                UpdateRouteTransformers();
            }
            
            foreach (var model in keyPoints.Values)
            {
                UpdateGeometry(model);
            }
            
            UpdateRouteGeometryTransform();
            
            // Full visible geometry is rebuilt last, then the request flag is cleared.
            if (NeedsRecalculateGeometry)
            {
                UpdateRouteGeometry();
                NeedsRecalculateGeometry = false;
            }

            UpdateDebugLines();
        }
        
        /// <summary>
        /// Creates or destroys the marker instance as the point enters or leaves the visibility
        /// window, then pushes its widths to it. The transform is recomputed only when the instance
        /// is new, the camera moved or the model asks for it.
        /// </summary>
        private void UpdateGeometry(ARLaneWidthModel model)
        {
            var justInstantiated = false;
            var shouldInstantiate = ShouldInstantiate(model);
            if (model.Instance == null && shouldInstantiate)
            {
                justInstantiated = Instantiate(model);
            }
            else if (model.Instance != null && !shouldInstantiate)
            {
                model.DestroyInstance();
            }
            
            var orientation = route.GetTrajectoryOrientation(model.Frame);
            var positionOnCatmullRom = route.GetMainRiderPosition(model.Frame);
            model.Instance?.SetLaneWidth(model.Left, model.Right, model.Frame);
            
            if (justInstantiated || cameraOffsetChanged || model.NeedsUpdateTransform)
            {
                UpdateTransform(model);
            }
        }

        /// <summary>
        /// Places the marker on the rider trajectory at its frame. The model's PositionOffset is
        /// rotated into the trajectory frame, and the camera offset is subtracted so the position
        /// is camera-relative.
        /// </summary>
        private void UpdateTransform(ARLaneWidthModel model)
        {
            if (model.Instance == null)
            {
                return;
            }
            var orientation = route.GetTrajectoryOrientation(model.GetCorrectFrame());
            var positionOnCatmullRom = route.GetMainRiderPosition(model.GetCorrectFrame());
            var positionOffsetAfterRotation = orientation * model.PositionOffset;
            model.SetPosition(positionOnCatmullRom + positionOffsetAfterRotation - cameraOffset);
            model.SetRotation(orientation);
            model.NeedsUpdateTransform = false;
        }
        
        private void UpdateRouteGeometryTransform()
        {
            if (routeGeometrySegments == null)
            {
                return;
            }
            
            // First pass: picks segments that are visible but whose object is still inactive,
            // meaning they have just entered the window. Each is queued with its neighbours.
            // Example: segment 3 appearing queues 3, 2 and 4, but a last segment has no i + 1
            // added.
            tmpUpdateSegments.Clear();
            if (HelpersActive)
            {
                for (var i = 0; i < routeGeometrySegments.Count; i++)
                {
                    var (fromFrame, toFrame, meshFilter) = routeGeometrySegments[i];
                    var segmentVisible = IsSegmentVisible(fromFrame, toFrame, currentFrame);
                    if (!segmentVisible || meshFilter.gameObject.activeSelf)
                    {
                        continue;
                    }
                    
                    if (!tmpUpdateSegments.Contains(i))
                    {
                        tmpUpdateSegments.Add(i);
                    }
                    if (i > 0 && !tmpUpdateSegments.Contains(i - 1))
                    {
                        tmpUpdateSegments.Add(i - 1);
                    }
                    if (i < routeGeometrySegments.Count - 1 && !tmpUpdateSegments.Contains(i + 1))
                    {
                        tmpUpdateSegments.Add(i + 1);
                    }
                }
            }

            // Queued segments need fresh transformer data. That is skipped when Update will
            // already refresh everything this frame.
            if (!NeedsRecalculateGeometry && HelpersActive && tmpUpdateSegments.Count > 0)
            {
                UpdateRouteTransformers();
            }
            
            // Second pass: hides all segments when helpers are off. Otherwise it shows visible
            // ones, rebuilding any queued mesh, and moves each shown mesh to minus the camera
            // offset. Its vertices are then drawn camera-relative.
            for (var i = 0; i < routeGeometrySegments.Count; i++)
            {
                var (fromFrame, toFrame, meshFilter) = routeGeometrySegments[i];
                if (!HelpersActive)
                {
                    meshFilter.gameObject.SetActive(false);
                }
                else if (IsSegmentVisible(fromFrame, toFrame, currentFrame))
                {
                    if (tmpUpdateSegments.Contains(i))
                    {
                        UpdateRouteSegmentGeometry(meshFilter.mesh, fromFrame, toFrame);
                    }
                    
                    meshFilter.gameObject.SetActive(true);
                    meshFilter.transform.position = -cameraOffset;
                }
                else
                {
                    meshFilter.gameObject.SetActive(false);
                }
            }
        }
        
        private bool ShouldInstantiate(ARLaneWidthModel model)
        {
            // Open window around the current frame. Example: at frame 1000, points with Frame 901
            // to 1799 are instantiated.
            return HelpersActive && model.Frame > currentFrame - VisibilityFramesBehind &&
                   model.Frame < currentFrame + VisibilityFramesAhead;
        }

        private bool Instantiate(ARLaneWidthModel model)
        {
            // The marker prefab is parented under this controller's GameObject. Its child
            // transforms named Left, Right and CenterHandle are wired into the added script. The
            // method always returns true.
            var instance = prefabLoader.GetModel(ARModelType.LaneWidth, go.transform);
            ARUtils.SetARModelLayer(instance, true);
            model.Instance = instance.AddComponent<ARLaneWidthModel.ARLaneWidthModelScript>();
            model.Instance.LeftMarker = instance.transform.Find("Left");
            model.Instance.RightMarker = instance.transform.Find("Right");
            model.Instance.CenterHandle = instance.transform.Find("CenterHandle");
            ObjectOutlineController.UpdateModel(model);
            return true;
        }

        private void InitRouteGeometry()
        {
            // Segments cover frames 0 to FrameCount - 1. Example: FrameCount 1201 gives segments
            // (0,500), (500,1000) and (1000,1200). The last one is clamped by Math.Min.
            var totalFrames = route.FrameCount - 1;
            routeGeometrySegments = new List<(int fromFrame, int toFrame, MeshFilter meshFilter)>();
            
            for (var fromFrame = 0; fromFrame < totalFrames; fromFrame += FramesPerLaneGeometrySegment)
            {
                var meshObject = prefabLoader.GetModel(ARModelType.RouteMesh, go.transform);
                meshObject.name = $"routeMesh-{routeGeometrySegments.Count}";
                ARUtils.SetARModelLayer(meshObject, true);
                var meshFilter = meshObject.GetComponent<MeshFilter>();
                meshFilter.mesh = new Mesh();
                // Segments start inactive. UpdateRouteGeometryTransform later sees a visible but
                // inactive segment as new and builds its mesh.
                meshObject.SetActive(false);
                var toFrame = Math.Min(fromFrame + FramesPerLaneGeometrySegment, totalFrames);
                routeGeometrySegments.Add((fromFrame, toFrame, meshFilter));
            }

            UpdateRouteTransformers();
        }
        
        private void SortKeyPoints()
        {
            sortedKeyPoints = keyPoints.Values.OrderBy(k => k.Frame).ToList();
        }
        
        /// <summary>
        /// Does nothing while helpers are hidden. It creates the segments on demand, refreshes
        /// transformers for visible segments and rebuilds only those segments' meshes.
        /// </summary>
        private void UpdateRouteGeometry()
        {
            if (!HelpersActive)
            {
                return;
            }
            
            if (routeGeometrySegments is null)
            {
                InitRouteGeometry();
            }
            
            UpdateRouteTransformers();

            foreach (var (fromFrame, toFrame, mesh) in routeGeometrySegments)
            {
                if (IsSegmentVisible(fromFrame, toFrame, currentFrame))
                {
                    UpdateRouteSegmentGeometry(mesh.mesh, fromFrame, toFrame);
                }
            }
        }
        
        /// <summary>
        /// Builds a strip with a left and a right vertex per frame. Each pair of neighbouring
        /// frames is joined by two triangles. Arrays are sized for every frame and trimmed to what
        /// was written.
        /// </summary>
        private void UpdateRouteSegmentGeometry(Mesh mesh, int fromFrame, int toFrame)
        {
            var vertexCount = (toFrame - fromFrame + 1);
            var indices = new int[(vertexCount - 1) * 6];
            var vertices = new Vector3[vertexCount * 2];
            
            RouteTransformerManager.FindBestTrajectoryPointsOnExactFrame(fromFrame, out var referencePoint, out var left, out var right, out var trajectoryBinormalMagnitude, out var _);
            vertices[0] = left;
            vertices[1] = right;
            var verticesWriteIndex = 2;
            var indicesWriteIndex = 0;

            for (var frame = fromFrame + 1; frame <= toFrame; frame += 1)
            {
                RouteTransformerManager.FindBestTrajectoryPointsOnExactFrame(frame, out referencePoint, out left, out right,
                    out _, out trajectoryBinormalMagnitude);
                // A frame whose left or right point has a NaN or infinite component is skipped.
                // The next valid frame is joined to the last written pair, bridging the gap.
                if (!IsValidVertex(left) || !IsValidVertex(right))
                {
                    continue;
                }
                
                vertices[verticesWriteIndex++] = left;
                vertices[verticesWriteIndex++] = right;
                // After writing a pair, w-4 and w-3 are the previous left and right, and w-2 and
                // w-1 are the new left and right. The triangles are prevRight, prevLeft, newRight
                // and then prevLeft, newLeft, newRight.
                indices[indicesWriteIndex++] = verticesWriteIndex - 3;
                indices[indicesWriteIndex++] = verticesWriteIndex - 4;
                indices[indicesWriteIndex++] = verticesWriteIndex - 1;
                indices[indicesWriteIndex++] = verticesWriteIndex - 4;
                indices[indicesWriteIndex++] = verticesWriteIndex - 2;
                indices[indicesWriteIndex++] = verticesWriteIndex - 1;
            }

            indices = indices.Take(indicesWriteIndex).ToArray();
            vertices = vertices.Take(verticesWriteIndex).ToArray();
            
            mesh.vertices = vertices;
            // 32-bit indices lift Unity's 65535-vertex limit of the default 16-bit format.
            // UploadMeshData(false) sends the data to the GPU while keeping the mesh readable from
            // script.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.UploadMeshData(false);
        }

        private static bool IsValidVertex(Vector3 v)
        {
            return new[] { v.x, v.y, v.z }.All(x => !float.IsNaN(x) && !float.IsInfinity(x));
        }

        private bool IsSegmentVisible(int fromFrame, int toFrame, float currentFrame)
        {
            // A segment is visible when its range overlaps the window. Example: at frame 650,
            // segment (0,500) fails because 600 is not above 650. Segment (1500,2000) fails
            // because 700 is not below 650. Segments (500,1000) and (1000,1500) pass.
            return toFrame + VisibilityFramesBehind > currentFrame && fromFrame - VisibilityFramesAhead < currentFrame;
        }

        public Serialization.ARLaneDefinitionData Serialize()
        {
            // Left and right are written as two parallel lists from the same Frame-ordered points.
            // Both have one entry per key point with matching frames.
            return new Serialization.ARLaneDefinitionData
            {
                Left = sortedKeyPoints.Select(x => Serialize(x, m => m.Left)).ToList(),
                Right = sortedKeyPoints.Select(x => Serialize(x, m => m.Right)).ToList()
            };
        }

        private Serialization.ARFloatKeyPointData Serialize(ARLaneWidthModel model, Func<ARLaneWidthModel, float> paramSelector)
        {
            return new Serialization.ARFloatKeyPointData
            {
                Frame = model.Frame,
                Value = paramSelector(model)
            };
        }

        public async Task PrebuildRouteAsync(Action<float> progressCallback = null)
        {
            // Duplicate-vertex detection runs on a worker thread before any frame ranges are
            // flagged.
            await Task.Run(RouteTransformerManager.FindVertexDuplicities);
            
            RouteTransformerManager.ClearUpdateFrameRanges();
            RouteTransformerManager.UpdateChunkStartFrames(videoSync);
            // The whole route is flagged, unlike UpdateRouteTransformers which by default flags
            // only visible segments.
            RouteTransformerManager.AddUpdateFrameRange(0, route.FrameCount - 1);
            RouteTransformerManager.SetRouteParams(route, sortedKeyPoints);
            RouteTransformerManager.UpdateFlaggedFrameRangesPreprocess();

            await Task.Run(() => RouteTransformerManager.ChunksTransformer.PrepareChunkMeshes(p =>
            {
                // Progress reports from the worker are marshalled to the UI thread through
                // Caliburn.Micro before reaching the callback.
                Execute.BeginOnUIThread(() =>
                {
                    progressCallback?.Invoke(p);
                });
            }));
            
            // The first argument is false, so meshes are not uploaded here. UploadChunkMeshes does
            // that separately.
            RouteTransformerManager.UpdateFlaggedFrameRanges(false, false);
            
            RouteTransformerManager.MergeNearChunkFrameRanges(1000);
        }

        public void UploadChunkMeshes()
        {
            RouteTransformerManager.UploadFlaggedChunkMeshes();
        }
        
        private void UpdateRouteTransformers(
            bool uploadMeshes = true,
            bool updateAll = false)
        {
            // Frame ranges are cleared, then either the whole route or only the visible segments
            // are flagged. When nothing is flagged, no route params are set and no update runs.
            RouteTransformerManager.ClearUpdateFrameRanges();
            
            var anyRangeFlagged = false;
            if (updateAll)
            {
                RouteTransformerManager.UpdateChunkStartFrames(videoSync);
                RouteTransformerManager.AddUpdateFrameRange(0, route.FrameCount - 1);
                anyRangeFlagged = true;
            }
            else
            {
                foreach (var (fromFrame, toFrame, mesh) in routeGeometrySegments)
                {
                    if (!IsSegmentVisible(fromFrame, toFrame, currentFrame))
                    {
                        continue;
                    }

                    RouteTransformerManager.AddUpdateFrameRange(fromFrame, toFrame);
                    anyRangeFlagged = true;
                }
            }

            if (!anyRangeFlagged)
            {
                return;
            }
            
            RouteTransformerManager.SetRouteParams(route, sortedKeyPoints);
            RouteTransformerManager.UpdateFlaggedFrameRanges(uploadMeshes, true);
            
            if (updateAll)
            {
                RouteTransformerManager.MergeNearChunkFrameRanges(1000);
            }
        }

        public void SwitchTrajectoryMode()
        {
            RouteTransformerManager.SwitchTrajectoryMode();
            // Trajectory mode and smoothing change the edge points, so visible segment meshes are
            // rebuilt. The debug-line toggle below changes no geometry and rebuilds nothing.
            UpdateRouteGeometry();
        }

        public void SwitchTrajectorySmoothingEnabled()
        {
            RouteTransformerManager.SwitchTrajectorySmoothing();
            UpdateRouteGeometry();
        }

        public void SwitchDebugLinesEnabled()
        {
            RouteTransformerManager.SwitchDebugLinesEnabled();
        }

        public void SwitchChunkMeshesEnabled()
        {
            RouteTransformerManager.SwitchChunksTransformerEnabled();
            UpdateRouteTransformers();
        }
        
        public void BuildRoute()
        {
            // Everything is recomputed before the per-frame vertical offsets are read back. Each
            // offset series is simplified with a 0.03 tolerance.
            RouteTransformerManager.UpdateEverything();
            UpdateRouteGeometry();

            var frameCount = RouteTransformerManager.FrameCount;
            var trajectoryOffsets = new float[frameCount];
            var trajectoryBiComponentOffsets = new float[frameCount];
            for (var i = 0; i < frameCount; i++)
            {
                RouteTransformerManager.VerticalOffsetsOnTrajectoryOnExactFrame(i,
                    out var trajectoryOffset, out var trajectoryBiComponentOffset);
                trajectoryOffsets[i] = trajectoryOffset;
                trajectoryBiComponentOffsets[i] = trajectoryBiComponentOffset;
            }

            var indicesToKeepLeft = new List<int>();
            const float simplificationError = 0.03f;
            TrajectorySimplification.SimplifyTrajectory(trajectoryOffsets, simplificationError, ref indicesToKeepLeft);
            var leftSimplifiedIndices = indicesToKeepLeft.ToArray();
            var leftSimplifiedOffsets = new float[leftSimplifiedIndices.Length];
            for (var i = 0; i < leftSimplifiedIndices.Length; i++)
            {
                leftSimplifiedOffsets[i] = trajectoryOffsets[leftSimplifiedIndices[i]];
            }
            
            TrajectorySimplification.SimplifyTrajectory(trajectoryBiComponentOffsets, simplificationError,
                ref indicesToKeepLeft);
            var rightSimplifiedIndices = indicesToKeepLeft.ToArray();
            var rightSimplifiedOffsets = new float[rightSimplifiedIndices.Length];
            for (var i = 0; i < rightSimplifiedIndices.Length; i++)
            {
                rightSimplifiedOffsets[i] = trajectoryBiComponentOffsets[rightSimplifiedIndices[i]];
            }

            // Kept frame indices pick points from the unmodified left and right trajectories. Each
            // point is raised by that frame's simplified offset, and the results are handed to the
            // debug view.
            var leftTrajectoryPositions = RouteTransformerManager.RouteTransformer.routeLeftPositionsOriginal;
            var leftSimplifiedPointPositions = new Vector3[leftSimplifiedIndices.Length];
            for (var i = 0; i < leftSimplifiedIndices.Length; i++)
            {
                var position = leftTrajectoryPositions[leftSimplifiedIndices[i]];
                position.y += leftSimplifiedOffsets[i];
                leftSimplifiedPointPositions[i] = position;
            }
            
            var rightTrajectoryPositions = RouteTransformerManager.RouteTransformer.routeRightPositionsOriginal;
            var rightSimplifiedPointPositions = new Vector3[rightSimplifiedIndices.Length];
            for (var i = 0; i < rightSimplifiedIndices.Length; i++)
            {
                var position = rightTrajectoryPositions[rightSimplifiedIndices[i]];
                position.y += rightSimplifiedOffsets[i];
                rightSimplifiedPointPositions[i] = position;
            }

            RouteTransformerManager.TransformersDebug.leftSimplifiedTrajectoryPositions = leftSimplifiedPointPositions;
            RouteTransformerManager.TransformersDebug.rightSimplifiedTrajectoryPositions = rightSimplifiedPointPositions;
        }

        public void UpdateDebugLines()
        {
            // Debug lines are drawn only after route preparation and while they are enabled, and
            // only for segments inside the visibility window.
            if (!RouteTransformerManager.Prepared || !RouteTransformerManager.DebugLinesEnabled)
            {
                return;
            }

            RouteTransformerManager.UpdateSimplifiedTrajectoryDebugLines();
            
            foreach (var (fromFrame, toFrame, mesh) in routeGeometrySegments)
            {
                if (IsSegmentVisible(fromFrame, toFrame, currentFrame))
                {
                    RouteTransformerManager.UpdateDebugLines(fromFrame, toFrame);
                }
            }
        }
    }
}
