/*
 * Builds a ribbon mesh along the route, coloured by GPS slope or by a fixed colour. The mesh is
 * split into chunks of up to 500 frames, and each chunk is a child object that is active only near
 * the current frame. It also keeps one slope label for each interval between consecutive GPS
 * points, and shows a label only while it lies within a short distance ahead. Init must run before
 * Update. Property setters set NeedsRecalculateGeometry, and the next Update clears it after
 * recomputing the slopes and rebuilding the visible chunks. All geometry is placed at minus the
 * camera offset, which makes it camera-relative.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Utils;
using Sydenor.UI.Fonts.Design3;
using SydenorLib.AR;
using SydenorLib.Video;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Sydenor.Backend.AR.Controller
{
    internal class ARSceneTrajectoryControllerEditor
    {
        private const float DefaultWidth = 0.1f;
        /// <summary>
        /// Consecutive segments share their boundary frame. Example: FrameCount 1201 gives
        /// maxFrames 1200 and the segments [0,500], [500,1000] and [1000,1200].
        /// </summary>
        private const int FramesPerLaneGeometrySegment = 500;
        
        
        // Frames for renderer to forget about
        private const int VisibilityFramesAhead = 800;
        /// <summary>
        /// Used by both IsSegmentVisible and IsTextVisible.
        /// </summary>
        private const int VisibilityFramesBehind = 100;

        // Slope objects
        private const int VisibilityAheadTexts = 30;
        
        /// <summary>
        /// Label scale is interpolated from 0.04 at the current distance to 0.1 at
        /// VisibilityAheadTexts distance ahead. Mathf.Lerp clamps, so labels behind the current
        /// position stay at 0.04.
        /// </summary>
        private const float CloseDistanceScale = 0.04f;
        private const float FarDistanceScale = 0.1f;
        private const float TrajectoryMapStringOffsetX = 0.9f;
        /// <summary>
        /// Slopes below 0.06 (6 %) get black label text and the rest get white, with the slope
        /// colour drawn as the outline.
        /// </summary>
        private const float BlackSlopeThreshold = 0.06f;
        private readonly List<Sydenor.Backend.AR.Object.ARGpsSlopeModel> trajectorySlopes = new();
        private readonly List<Renderer> renderers = new ();

        private Material outlineFillMaterial;
        private GameObject trajectoryGameObject;
        private ARRoute route;
        private IVideoSync videoSync;
        private GpsData gpsData;
        /// <summary>
        /// Each tuple holds (fromFrame, toFrame, filter). The list stays null until
        /// InitRouteGeometry runs, and that null doubles as the "not built yet" flag.
        /// </summary>
        private List<(int, int, MeshFilter)> routeGeometrySegments;
        /// <summary>
        /// Returns the (left, right) lane values for a frame; GetRiderLaneOffset turns them into a
        /// sideways offset.
        /// </summary>
        private Func<float, (float, float)> laneWidthFunc;
        public bool LeftHanded { get; set; }
        
        private Vector3 cameraOffset;
        private float currentFrame;
        private bool cameraOffsetChanged;
        public bool NeedsRecalculateGeometry;
        public bool ShowFixedColor {
            get => showFixedColor;
            set 
            {
                showFixedColor = value;
                NeedsRecalculateGeometry = true;
            }
        }

        private bool showTrajectory;
        private bool showSpotHeightLabels;
        private Color fixedColor = Color.white;
        public ARSceneTrajectoryControllerEditor(GameObject trajectoryGameObject)
        {
            this.trajectoryGameObject = trajectoryGameObject;
        }


        public GameObject GameObject => trajectoryGameObject;

        private float width = DefaultWidth;
        
        public bool ShowTrajectory
        {
            get => showTrajectory;
            set
            {
                showTrajectory = value;
                NeedsRecalculateGeometry = true;
            }
        }

        public bool ShowSpotHeightLabels
        {
            get => showSpotHeightLabels;
            set
            {
                showSpotHeightLabels = value;
                NeedsRecalculateGeometry = true;
                // Builds the labels the first time they are switched on after Init; toggling the
                // setting again does not duplicate them.
                InitSpotHeightLabels();
            }
        }

        /// <summary>
        /// Holds LeftHanded as it was at the end of the previous Update; a change makes every label
        /// recompute its placement.
        /// </summary>
        private bool lastDisplaySide;
        private bool showFixedColor;
        private bool outline;

        public bool ShowOutline
        {
            get
            {
                return outline;
            }
            set
            {
                // Returning early skips rewriting renderer materials when nothing changes.
                if (outline == value) return;
                outline = value;
                UpdateOutline();
            }
        }

        public float Width
        {
            get => width;
            set
            {
                width = value;
                NeedsRecalculateGeometry = true;
            }
        }
        
        
        public void Init(ARRoute route, IVideoSync videoSync, GpsData gpsData, Func<float, (float, float)> laneWidthFunc)
        {
            this.gpsData = gpsData;
            this.route = route;
            this.videoSync = videoSync;
            this.laneWidthFunc = laneWidthFunc;
            outlineFillMaterial = Resources.Load<Material>(@"Materials/OutlineCombined");
            InitSpotHeightLabels();
            // Fills the slope values and texts of the labels just created; when labels are off the
            // list is empty and nothing happens.
            CalculateSlopes();
        }

        private void InitSpotHeightLabels()
        {
            // GPS point n and the point before it produce one label at the video frame of their
            // mean distance, so n points give n-1 labels. Example: distances 0 and 200 place a
            // label at the frame for distance 100.
            if (!ShowSpotHeightLabels|| trajectorySlopes.Count > 0) return;
          
            for (var i = 1; i < gpsData.DataCount; i++)
            {
                var previousDataPoint = gpsData[i-1];
                var nextDataPoint = gpsData[i];

                var frame = videoSync.GetVideoFrameAtDistance(
                    (previousDataPoint.RelativeDistance + nextDataPoint.RelativeDistance) / 2
                );

                trajectorySlopes.Add(new ARGpsSlopeModel
                {
                    Frame = frame
                });
            }
        }

        public void UpdateGpsPoints()
        {
            NeedsRecalculateGeometry = true;
        }
        
        /// <summary>
        /// Labels are updated first, while NeedsRecalculateGeometry is still set, so they all
        /// refresh their transforms before the flag is cleared at the end.
        /// </summary>
        public void Update(Vector3 cameraOffset, float currentFrame)
        {
            cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;
            this.currentFrame = currentFrame;
            
            for (var i = 0; i < trajectorySlopes.Count; i++)
            {
                Update(trajectorySlopes[i], currentFrame);
            }

            // Segment activation and the camera shift are applied before any rebuild, so a rebuild
            // only touches segments that are currently visible.
            UpdateRouteGeometryTransform();

            if (NeedsRecalculateGeometry)
            {
                CalculateSlopes();
                UpdateRouteGeometry();
                NeedsRecalculateGeometry = false;
            }

            // Recorded after the labels have compared LeftHanded with the previous value.
            lastDisplaySide = LeftHanded;
        }
        
        private void CalculateSlopes()
        {
            // Label i matches GPS interval i to i+1, because InitSpotHeightLabels creates the
            // labels in that order. Example: altitude 100 to 106 over 100 distance units gives
            // 0.06, shown as "6.0 %" in white.
            for (var i = 0; i < trajectorySlopes.Count; i++)
            {
                var previousDataPoint = gpsData[i];
                var nextDataPoint = gpsData[i + 1];
                
                var slopeValue = (nextDataPoint.Altitude - previousDataPoint.Altitude) /
                                 (nextDataPoint.RelativeDistance - previousDataPoint.RelativeDistance);

                var slope = trajectorySlopes[i];
                slope.Slope = slopeValue;
                slope.SlopeText = $"{slopeValue * 100:0.0} %";

                // Labels without an instance pick up the new text when Instantiate runs.
                if (slope.Instance != null)
                {
                    var slopeText = slope.Instance.GetComponentInChildren<TextMeshPro>();
                    slopeText.text = slope.SlopeText;
                    slopeText.color = slope.Slope < BlackSlopeThreshold ? Color.black : Color.white;
                    slopeText.outlineColor = (Color32) ARTrajectoryColorizer.GetColor(slope.Slope * 100);
                    slopeText.ForceMeshUpdate();
                }
            }
        }
        
        private void UpdateRouteGeometry()
        {
            // While the trajectory is hidden no segments are built; UpdateRouteGeometryTransform
            // keeps existing ones inactive.
            if (!ShowTrajectory) return;

            InitRouteGeometry();

            // Segments outside the visible window are skipped here and rebuilt when they next
            // become active.
            foreach (var (fromFrame, toFrame, filter) in routeGeometrySegments)
            {
                // active or not ?
                if (IsSegmentVisible(fromFrame, toFrame, currentFrame))
                {
                    UpdateRouteSegmentGeometry(filter.mesh, fromFrame, toFrame);
                }
            }
        }
        
        private void InitRouteGeometry()
        {
            // Segments are created once; later calls reuse the same objects and meshes.
            if (routeGeometrySegments != null) return;

            var maxFrames = route.FrameCount - 1;
            routeGeometrySegments = new List<(int, int, MeshFilter)>();

            // The counter jumps to toFrame rather than incrementing, which makes neighbouring
            // segments share a boundary frame so the ribbon has no gaps.
            for (var i = 0; i < maxFrames;)
            {
                var segmentObj = new GameObject($"routeMesh-{routeGeometrySegments.Count}")
                {
                    transform = { parent = GameObject.transform }
                };

                ARUtils.SetARModelLayer(segmentObj, true);
                var filter = segmentObj.AddComponent<MeshFilter>();
                segmentObj.AddComponent<MeshCollider>();
                var rend = segmentObj.AddComponent<MeshRenderer>();
                rend.material = Resources.Load<Material>(@"Materials/TrajectoryMat");
                
                filter.mesh = new Mesh();
                renderers.Add(rend);

                // The outline material is appended whatever the ShowOutline setting; UpdateOutline
                // at the end removes it again when outline is off.
                var m = rend.GetComponent<Renderer>();
                var materialz = m.sharedMaterials.ToList();
                materialz.Add(outlineFillMaterial);
                m.materials = materialz.ToArray();
                // New segments start inactive, so UpdateRouteGeometryTransform builds their mesh
                // the first time they become visible.
                segmentObj.SetActive(false);
                var toFrame = Math.Min(i + FramesPerLaneGeometrySegment, maxFrames);
                routeGeometrySegments.Add((i, toFrame, filter));
                i = toFrame;
            }

            UpdateOutline();
        }
        
        /// <summary>
        /// Emits a left and right vertex per frame and two triangles per step between frames.
        /// Arrays are sized for the full range and trimmed after non-finite vertices are skipped.
        /// Example: frames 0 to 500 give 501 frames, 1002 vertices and 3000 indices.
        /// </summary>
        private void UpdateRouteSegmentGeometry(Mesh mesh, int fromFrame, int toFrame)
        {
            {
                var numFrames = toFrame - fromFrame + 1;
                var triangles = new int[(numFrames - 1) * 6];
                var vertices = new Vector3[numFrames * 2];
                var colors = new Color[numFrames * 2];
                var normals = new Vector3[numFrames * 2];
                var triangleIndex = 0;
                var vertexIndex = 0;

                // Half the width goes on each side of the rider's lane position.
                CreateVertices(fromFrame, route, width / 2, width / 2,
                    GetRiderLaneOffset(fromFrame), 
                    out var tempLeft, out var tempRight);

                var initialSlope = GetSlopeAtDistance(videoSync.GetDistanceForVideoFrame(fromFrame));
                vertices[0] = tempLeft;
                vertices[1] = tempRight;
                // Normals point sideways, away from the ribbon's centre line, not upward.
                normals[0] = (tempLeft - tempRight).normalized;
                normals[1] = (tempRight - tempLeft).normalized;
                // The slope is multiplied by 100 so the colorizer receives a percentage.
                colors[0] = colors[1] = ShowFixedColor ? fixedColor : ARTrajectoryColorizer.GetColor(initialSlope * 100);

                vertexIndex = 2;

                for (var f = fromFrame + 1; f <= toFrame; f++)
                {
                    CreateVertices(f, route, width / 2, width / 2, 
                        GetRiderLaneOffset(f),
                        out tempLeft, out tempRight);

                    if (IsValidVertex(tempLeft) && IsValidVertex(tempRight))
                    {
                        normals[vertexIndex] = (tempLeft - tempRight).normalized;
                        vertices[vertexIndex++] = tempLeft;
                        normals[vertexIndex] = (tempRight - tempLeft).normalized;
                        vertices[vertexIndex++] = tempRight;
                        var slope = GetSlopeAtDistance(videoSync.GetDistanceForVideoFrame(f));
                        colors[vertexIndex - 2] = colors[vertexIndex - 1] = ShowFixedColor? fixedColor : ARTrajectoryColorizer.GetColor(slope * 100);
                        // After a pair is added, vertexIndex-4 and -3 are the previous left and
                        // right vertices and -2 and -1 are the new ones. Skipped frames do not
                        // advance vertexIndex, so the next valid pair connects to the last valid
                        // pair.
                        triangles[triangleIndex++] = vertexIndex - 3;
                        triangles[triangleIndex++] = vertexIndex - 4;
                        triangles[triangleIndex++] = vertexIndex - 1;
                        triangles[triangleIndex++] = vertexIndex - 4;
                        triangles[triangleIndex++] = vertexIndex - 2;
                        triangles[triangleIndex++] = vertexIndex - 1;
                    }
                }

                // Trimming to the counts actually written drops the unused slots left by skipped
                // frames.
                triangles = triangles.Take(triangleIndex).ToArray();
                vertices = vertices.Take(vertexIndex).ToArray();
                colors = colors.Take(vertexIndex).ToArray();
                normals = normals.Take(vertexIndex).ToArray();

                mesh.vertices = vertices;
                // 32-bit indices allow more than 65535 vertices per mesh.
                mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetIndices(triangles, MeshTopology.Triangles, 0);
                mesh.SetColors(colors);
                mesh.normals = normals;
                // Passing false keeps the CPU-side copy of the mesh, so it stays readable and can
                // be rewritten on the next rebuild.
                mesh.UploadMeshData(false);
            }
        }
        
        /// <summary>
        /// The loop returns as soon as a renderer already matches the wanted state, so it treats
        /// all renderers as sharing one state.
        /// </summary>
        private void UpdateOutline()
        {
            foreach (var r in renderers)
            {
                
                var materials = r.sharedMaterials.ToList();
                if (materials.Contains(outlineFillMaterial) == outline) return;
                
                if(outline)
                {
                    materials.Add(outlineFillMaterial);
                }
                else
                {
                    materials.Remove(outlineFillMaterial);
                }

                r.materials = materials.ToArray();
            }
        }

        /// <summary>
        /// Activates segments within the visible window and places them at minus the camera offset.
        /// This works because their vertices are in route coordinates.
        /// </summary>
        private void UpdateRouteGeometryTransform()
        {
            if (routeGeometrySegments == null) return;

            foreach (var (fromFrame, toFrame, filter) in routeGeometrySegments)
            {
                if (!ShowTrajectory)
                {
                    filter.gameObject.SetActive(false);
                    continue;
                }
                
                if (IsSegmentVisible(fromFrame, toFrame, currentFrame))
                {
                    // if was not active, update geometry
                    if (!filter.gameObject.activeSelf)
                    {
                        UpdateRouteSegmentGeometry(filter.mesh, fromFrame, toFrame);
                    }
                    
                    filter.gameObject.SetActive(true);
                    filter.transform.position = -cameraOffset;
                }
                else
                {
                    filter.gameObject.SetActive(false);
                }
            }
        }
        
        private bool Instantiate(ARGpsSlopeModel model)
        {
            // Builds a hierarchy with a root that holds the ARObjectScript, an empty stand scaled
            // by 10, and the TextMeshPro label. All three are put on layer 11.
            var newInstance = new GameObject
            {
                name = "slopeValueDisplay",
                transform =
                {
                    parent = trajectoryGameObject.transform
                },
                layer = 11
            };
            
            var slopeStand = new GameObject
            {
                layer = 11,
                transform =
                {
                    parent = newInstance.transform,
                    localScale = Vector3.one * 10
                }
            };

            var slopeText = new GameObject
            {
                name = "gText",
                transform =
                {
                    parent = newInstance.transform
                },
                layer = 11
            };

            var gText = slopeText.AddComponent<TextMeshPro>();

            gText.alignment = TextAlignmentOptions.Left;
            gText.enableAutoSizing = true;
            gText.text = model.SlopeText;
            gText.color = model.Slope < BlackSlopeThreshold ? Color.black : Color.white;
            gText.font = HeadingPro.DoubleRegular500;
            gText.fontStyle = FontStyles.Bold;
            gText.outlineColor = (Color32) ARTrajectoryColorizer.GetColor(model.Slope * 100);
            gText.fontMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, 1);
            gText.outlineWidth = 1;
            gText.fontMaterial.SetFloat(ShaderUtilities.ID_OutlineSoftness, 0);
            gText.fontMaterial.EnableKeyword("OUTLINE_ON");
            gText.ForceMeshUpdate();

            model.Instance = newInstance.AddComponent<ARObjectScript>();

            // hack to get centered label, yass
            slopeStand.transform.localPosition = new Vector3(-11, 0, 0.2f);

            // Example: a label 15 distance units ahead gives a ratio of 0.5 and a scale of 0.07.
            var dfc = route.GetDistanceForFrame(model.Frame);
            var dfv = route.GetDistanceForFrame(currentFrame);
            var distanceRatio = (float) ((dfc - dfv) / VisibilityAheadTexts);
            model.SetLocalScale(Vector3.one *
                                Mathf.Lerp(CloseDistanceScale, FarDistanceScale, distanceRatio));

            return true;
        }

        public bool ShouldInstantiateText(ARGpsSlopeModel model, float currentFrame)
        {
            // A label needs both the trajectory and the label toggle on, and must also pass the
            // distance window.
            return ShowTrajectory && ShowSpotHeightLabels && IsTextVisible(model.Frame, currentFrame);
        }

        public void Update(ARGpsSlopeModel model, float currentFrame)
        {
            // Starting from NeedsRecalculateGeometry makes every existing label recompute its
            // transform on a frame when geometry is flagged.
            var instantiated = NeedsRecalculateGeometry;
            var needsInstance = ShouldInstantiateText(model, currentFrame);
            if (model.Instance == null && needsInstance)
            {
                instantiated = Instantiate(model);
            }
            else if(model.Instance != null && !needsInstance)
            {
                model.DestroyInstance();
            }

            if (instantiated || cameraOffsetChanged || model.NeedsUpdateTransform || LeftHanded != lastDisplaySide)
            {
                UpdateTransform(model);
            }
        }

        public float GetRiderLaneOffset(float frame)
        {
            var (left, right) = laneWidthFunc(frame);
            // Example: right-handed with a right value of 0.8 gives 0.3; left-handed with a left
            // value of 0.2 also gives 0.3. The result is applied along the rotation's right axis.
            return LeftHanded ? 0.5f - left : right - 0.5f;
        }

        private void UpdateTransform(ARGpsSlopeModel model)
        {
            if (model.Instance == null) return;
            
            var rotation = route.GetCameraRotation(model.Frame);
            // Starts from the camera position, drops by CameraHeight minus 0.3, and shifts 0.9
            // sideways: left when right-handed and right when left-handed. It then adds the lane
            // offset and subtracts the camera offset.
            var pos = 
                route.GetCameraPosition(model.Frame)
                + rotation * Vector3.down * (route.CameraHeight - 0.3f)
                + rotation * (LeftHanded ? Vector3.left : Vector3.right) * -TrajectoryMapStringOffsetX
                - cameraOffset
                + rotation * Vector3.right * GetRiderLaneOffset(model.Frame);

            model.SetPosition(pos);
            model.SetRotation(route.GetCameraRotation(model.Frame));
            model.NeedsUpdateTransform = false;

            var dfc = route.GetDistanceForFrame(model.Frame);
            var dfv = route.GetDistanceForFrame(currentFrame);
            var distanceRatio = (float) ((dfc - dfv) / VisibilityAheadTexts);
            model.SetLocalScale(Vector3.one *
                                Mathf.Lerp(CloseDistanceScale, FarDistanceScale, distanceRatio));
        }

        private bool IsSegmentVisible(int fromFrame, int toFrame, float currentFrame)
        {
            // Example with current frame 1000: [500,1000] and [1500,2000] are visible, while
            // [2000,2500] is not because 2000 - 800 = 1200.
            return toFrame + VisibilityFramesBehind > currentFrame &&
                   fromFrame - VisibilityFramesAhead < currentFrame;
        }

        private bool IsTextVisible(float frame, float currentFrame)
        {
            var df = route.GetDistanceForFrame(frame) - route.GetDistanceForFrame(currentFrame);
            // Labels behind the current position always pass the distance test, because df is
            // negative; they drop out once they are 100 frames behind.
            return frame + VisibilityFramesBehind > currentFrame && df < VisibilityAheadTexts;
        }

        private static void CreateVertices(int frame, ARRoute route, float lOffset, float rOffset,
            float laneOffset, out Vector3 left, out Vector3 right)
        {
            var rot = route.GetTrajectoryOrientationAt(frame);
            var routePosition = route.GetMainRiderPosition(frame) + rot * Vector3.right * laneOffset;
            left = routePosition + rot * Vector3.left * lOffset;
            // This equals adding rOffset along the rotation's right axis, so the two vertices
            // straddle the lane-shifted route position.
            right = routePosition - rot * Vector3.left * rOffset;
        }

        private static bool IsValidVertex(Vector3 v)
        {
            var v3 = new[] {v.x, v.y, v.z};
            // Rejects NaN and infinite components, which would otherwise end up in the mesh.
            return v3.All(x => !float.IsNaN(x) && !float.IsInfinity(x));
        }

        /// <summary>
        /// Returns the slope of the GPS interval that contains dist. Before the second point it
        /// uses the first interval, past the penultimate point it uses the last one, and with fewer
        /// than two points it returns 0. Example: for distances 0, 100, 200 and 300, a dist of 150
        /// stops at i=2 and uses the interval from 100 to 200.
        /// </summary>
        private float GetSlopeAtDistance(float dist)
        {
            if (gpsData == null || gpsData.DataCount < 2) return 0;
            if (dist < gpsData[1].RelativeDistance)
            {
                var secondPoint = gpsData[1];
                var firstPoint = gpsData[0];
                return (secondPoint.Altitude - firstPoint.Altitude) /
                       (secondPoint.RelativeDistance - firstPoint.RelativeDistance);
            }

            if (dist > gpsData[gpsData.DataCount - 2].RelativeDistance)
            {
                var penultimatePoint = gpsData[gpsData.DataCount - 2];
                var lastPoint = gpsData[gpsData.DataCount - 1];
                return (lastPoint.Altitude - penultimatePoint.Altitude) /
                       (lastPoint.RelativeDistance - penultimatePoint.RelativeDistance);
            }

            for (var i = 1; i < gpsData.DataCount; i++)
            {
                var nextPoint = gpsData[i];
                if (dist >= nextPoint.RelativeDistance) continue;
                var prevPoint = gpsData[i - 1];
                return (nextPoint.Altitude - prevPoint.Altitude) /
                       (nextPoint.RelativeDistance - prevPoint.RelativeDistance);
            }

            return 0;
        }
    }
}
