/*
 * Keeps the segments a user places along a route, at most one per type through AddSegment, and
 * keeps their start and end distances inside the scene controller's start and finish distances.
 * Adding, editing or loading a segment recomputes its average grade and elevation gain from a
 * linear spline over the modified GPS data. It then places or moves a pair of start/finish helper
 * models in the scene and raises the matching event. Init must run before most members are used,
 * because route bounds, cursor distance and frames are all read through the scene controller
 * reached via the project controller. Climb widget areas are a separate list rebuilt from detected
 * climbs, and segments outside new route bounds are deleted when the start or finish frame
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Serialization;
using Sydenor.UI.Analytics;
using Sydenor.UI.Screens.HeightProfile;
using static Sydenor.Utils.ClimbDetector;
using SydenorLib.Logging;
using SydenorLib.Maths.Spline;
using UnityEngine;

namespace Sydenor.Backend.Segments
{
    public class ARSegmentsController : MonoBehaviour
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
        /// <summary>
        /// Assigned in Awake, so it refers to whichever instance awoke last.
        /// </summary>
        public static ARSegmentsController Instance;

        public event Action<SegmentData> SegmentChanged;
        public event Action<SegmentData> SegmentAdded;
        public event Action<SegmentData> SegmentRemoved;
        public event Action ClimbWidgetAreasUpdated;
        
        private ARProjectController projectController;
        /// <summary>
        /// Null until Init sets the project controller; the distance properties below dereference
        /// it without a check, so they need Init to have run.
        /// </summary>
        private ARSceneControllerEditor SceneController => projectController ? projectController.SceneController : null;
        
        private float TargetDistance => SceneController.CursorDistance;
        public float StartDistance => SceneController.StartDistance;
        public float FinishDistance => SceneController.FinishDistance;
        /// <summary>
        /// Usable length between the route's start and finish, e.g. start 200 and finish 5200 give
        /// 5000.
        /// </summary>
        public float CleanRouteLength => FinishDistance - StartDistance;
        
        /// <summary>
        /// Holds one start/finish model pair per type, matching the one-segment-per-type rule that
        /// AddSegment keeps.
        /// </summary>
        private readonly Dictionary<SegmentType, (ARSegmentModel segmentStart, ARSegmentModel segmentFinish)> segmentHelpers = new();
        private readonly List<SegmentData> segments = new ();
        private readonly List<SegmentData> climbingWidgetAreas = new ();
        private HeightProfileHelper heightProfile;
        public HeightProfileHelper HeightProfile => heightProfile;
        
        /// <summary>
        /// Built from the full data points, with relative distance as x and altitude as y, unlike
        /// HeightProfile, which uses the simplified data. Until UpdateHeightProfile runs it is
        /// null, and both metric calculations return 0.
        /// </summary>
        private LinearSpline rawHeightProfile;
        
        public float GetDistanceFromOrigin(float distanceFromStart) => SceneController.GetDistanceFromOrigin(distanceFromStart);
        public float GetDistanceFromStart(float distanceFromOrigin) => SceneController.GetDistanceFromStart(distanceFromOrigin);
        public List<Climb> Climbs => SceneController.Climbs;

        private void Awake()
        {
            Instance = this;
        }
        /// <summary>
        /// Subscribes to start and finish frame changes; OnDestroy undoes this.
        /// </summary>
        public void Init(ARProjectController arProjectController, IUiAnalyticsManager a)
        {
            projectController = arProjectController;
            SceneController.StartFrameChanged += OnStartFrameChanged;
            SceneController.FinishFrameChanged += OnFinishFrameChanged;
        }

        private void OnDestroy()
        {
            // Without Init there is no scene controller and nothing was subscribed.
            if (SceneController == null) return;
            SceneController.StartFrameChanged -= OnStartFrameChanged;
            SceneController.FinishFrameChanged -= OnFinishFrameChanged;
        }
        
        private void OnStartFrameChanged()
        {
            HandleRouteLengthChanged();
        }

        private void OnFinishFrameChanged()
        {
            HandleRouteLengthChanged();
        }
        
        /// <summary>
        /// Out-of-bounds segments are deleted rather than clamped. ToList takes a snapshot first,
        /// because DeleteSegment removes from the list being filtered.
        /// </summary>
        private void HandleRouteLengthChanged()
        {
            // Remove segments that are no longer valid after start/finish changed
            segments.Where(s => s.StartDistance < StartDistance || s.EndDistance > FinishDistance).ToList().ForEach(DeleteSegment);
        }
        
        /// <summary>
        /// Constructor order is name, fixedPosition, fixedLength, default, min and max length, then
        /// min and max grade. Climb is fixed in position and length, default 850, grade at least 3.
        /// Sprint has a fixed 300 length and grade -4 to 4. Roll is free, default 1500, 500 to
        /// 20000 long, grade at most 3.
        /// </summary>
        public static readonly Dictionary<SegmentType, SegmentDefinition> SegmentDefinitions = new()
        {
            { SegmentType.Climb, new SegmentDefinition("climb", true, true, 850f, 0f, float.MaxValue, 3f, float.MaxValue) },
            { SegmentType.Sprint, new SegmentDefinition("sprint", false, true, 300f, 300f, 300f, -4f, 4f) },
            { SegmentType.Roll, new SegmentDefinition("roll", false, false, 1500f, 500f, 20000f, float.MinValue, 3f) }
        };
        
        public bool IsFeasibleForRoute(SegmentType segmentType)
        {
            // A climb is feasible only if at least one climb area exists. Sprint and Roll need
            // their minimum length strictly below the clean route length, so a 300 sprint does not
            // fit a 250 route. Other types throw.
            return segmentType switch
            {
                SegmentType.Climb => GetAllClimbingWidgetAreas() is {Count: > 0},
                SegmentType.Sprint or SegmentType.Roll => SegmentDefinitions[segmentType].MinLength < CleanRouteLength,
                _ => throw new ArgumentOutOfRangeException(nameof(segmentType), segmentType, null)
            };
        }

        public void UpdateHeightProfile()
        {
            // Returns silently without data, leaving both profiles and all metrics as they were.
            if (projectController == null || projectController.ModifiedGpsData == null)
                return;
            heightProfile = new HeightProfileHelper(projectController.ModifiedGpsData.SimplifiedData(), false);
            
            // If DataPoints returns null, both lists are empty, and the zero-count spline makes
            // the metric calculations return 0.
            rawHeightProfile = new LinearSpline(
                projectController.ModifiedGpsData.DataPoints()?.Select(p => (double)p.RelativeDistance).ToList() ?? new List<double>(),
                projectController.ModifiedGpsData.DataPoints()?.Select(p => (double)p.Altitude).ToList() ?? new List<double>()
            );
            
            // Existing segments keep their distances but need new grade and gain against the new
            // elevations.
            foreach (SegmentData segment in segments)
            {
                UpdateSegmentMetrics(segment);
            }
        }
        
        public void UpdateClimbs()
        {
            climbingWidgetAreas.Clear();
            // A null climb list yields no areas, and the event still fires.
            climbingWidgetAreas.AddRange((Climbs ?? new List<Climb>()).Select(climb => new SegmentData(climb)));
            ClimbWidgetAreasUpdated?.Invoke();
        }

        public List<SegmentData> GetVisibleClimbingWidgetAreas()
        {
            // != compares references, since SegmentData declares no equality operator, so an area
            // is hidden only when the placed climb segment is that same object.
            return GetAllClimbingWidgetAreas().Where(climbWidgetArea => GetClimbSegment() != climbWidgetArea).ToList();
        }
        
        public List<SegmentData> GetAllClimbingWidgetAreas()
        {
            return climbingWidgetAreas.Where(climbWidgetArea => climbWidgetArea.Type == SegmentType.Climb).ToList();
        }

        public List<SegmentData> GetSegments()
        {
            // Returns the live list. Changes made through it skip metric updates, helper objects
            // and events.
            return segments;
        }
        
        public List<SegmentData> GetValidSegments()
        {
            return segments.Where(segment => new SegmentValidator(segment).IsValid).ToList();
        }
        
        public SegmentData GetClimbSegment()
        {
            // Null when no climb segment has been placed.
            return segments.FirstOrDefault(segment => segment.Type == SegmentType.Climb);
        }

        public SegmentData AddDefaultSegment(SegmentType type)
        {
            var definition = SegmentDefinitions[type];
    
            // Starts at the cursor, pulled inside the route and early enough to fit the minimum
            // length. Sprint on 0–5000 with the cursor at 4900: max gives 4900, min with 4700
            // gives 4700, length 300, end 5000. Climb has minimum 0, so at 4900 its length is
            // min(100, 850) = 100.
            var startDistance = Mathf.Min(Mathf.Max(TargetDistance, StartDistance), FinishDistance - definition.MinLength);
            var length = Mathf.Min(FinishDistance - startDistance, definition.DefaultLength);
            var endDistance = startDistance + length;

            var segment = new SegmentData {
                Type = type,
                StartDistance = startDistance,
                EndDistance = endDistance
            };

            AddSegment(segment);
            
            return segment;
        }

        public void AddSegment(SegmentData segment)
        {
            // Placing a type that already exists first deletes the old segment and its helpers.
            var existingSegment = segments.FirstOrDefault(s => s.Type == segment.Type);
            if (existingSegment != null)
            {
                DeleteSegment(existingSegment);
            }
            
            segments.Add(segment);
            // Metrics and helpers are set before the event so listeners see final values.
            UpdateSegmentMetrics(segment);
            CreateSegmentObjects(segment);
            SegmentAdded?.Invoke(segment);
        }

        public void DeleteSegment(SegmentData segment)
        {
            // Remove is a no-op for an unknown segment. Helpers are looked up by type, not by
            // instance.
            segments.Remove(segment);
            RemoveSegmentObjects(segment);
            SegmentRemoved?.Invoke(segment);
        }
        
        public void SaveUpdatedSegment(SegmentData segment)
        {
            UpdateSegmentMetrics(segment);
            UpdateSegmentObjects(segment);
            SegmentChanged?.Invoke(segment);
        }
        
        private void CreateSegmentObjects(SegmentData segment)
        {
            var startModel = new ARSegmentModel();
            var finishModel = new ARSegmentModel();

            // Set prefab type based on segment type
            switch (segment.Type)
            {
                case SegmentType.Sprint:
                    startModel.PrefabType = ARModelType.SprintSegmentStart;
                    finishModel.PrefabType = ARModelType.SprintSegmentFinish;
                    break;
                case SegmentType.Roll:
                    startModel.PrefabType = ARModelType.RollingSegmentStart;
                    finishModel.PrefabType = ARModelType.RollingSegmentFinish;
                    break;
                case SegmentType.Climb:
                    startModel.PrefabType = ARModelType.ClimbSegmentStart;
                    finishModel.PrefabType = ARModelType.ClimbSegmentFinish;
                    break;
            }

            // Calculate frames from distances
            startModel.Frame = SceneController.GetFrame(segment.StartDistance);
            // Each end gets the scene frame at its distance along the route.
            finishModel.Frame = SceneController.GetFrame(segment.EndDistance);

            // Add objects
            SceneController.AddHelper(startModel);
            SceneController.AddHelper(finishModel);

            // Overwrites the pair for this type; AddSegment has already removed any earlier pair.
            segmentHelpers[segment.Type] = (startModel, finishModel);
        }

        private void RemoveSegmentObjects(SegmentData segment)
        {
            if (segmentHelpers.TryGetValue(segment.Type, out var helpers))
            {
                SceneController.RemoveObject(helpers.segmentStart.Id);
                SceneController.RemoveObject(helpers.segmentFinish.Id);
                segmentHelpers.Remove(segment.Type);
            }
        }

        private void UpdateSegmentObjects(SegmentData segment)
        {
            // Moves the existing models by reassigning Frame on the same instances.
            if (!segmentHelpers.TryGetValue(segment.Type, out var helpers))
                return;

            helpers.segmentStart.Frame = SceneController.GetFrame(segment.StartDistance);
            helpers.segmentFinish.Frame = SceneController.GetFrame(segment.EndDistance);
        }

        public void SetStartToCurrentDistance(SegmentData segment)
        {
            SetStartDistance(TargetDistance, segment);
        }
        
        public void SetStartDistance(float start, SegmentData segment)
        {
            // A fixed-length segment shifts whole: a 300 sprint on 0–5000 set to start at 4900 is
            // clamped to 4700–5000. Otherwise the end is kept between start+min and start+max. A
            // roll at 1000–2500 moved to start 2300 gets its end raised to 2800.
            start = Mathf.Clamp(start, StartDistance, FinishDistance);
            if (SegmentDefinitions[segment.Type].FixedLength)
            {
                var length = segment.Length;
                segment.StartDistance = Mathf.Clamp(start, StartDistance, FinishDistance - length);
                segment.EndDistance = segment.StartDistance + length;
            }
            else
            {
                var definition = SegmentDefinitions[segment.Type];
                segment.StartDistance = Mathf.Clamp(start, StartDistance, FinishDistance - definition.MinLength);
                segment.EndDistance = Mathf.Clamp(segment.EndDistance, segment.StartDistance + definition.MinLength, segment.StartDistance + definition.MaxLength);
            }
            
            SaveUpdatedSegment(segment);
        }
        
        public void SetEndToCurrentDistance(SegmentData segment)
        {
            SetEndDistance(TargetDistance, segment);
        }

        private void SetEndDistance(float end, SegmentData segment)
        {
            // Mirror of SetStartDistance. A 300 sprint with its end set to 100 becomes 0–300. For
            // a free length, the start is pulled into [end−max, end−min].
            end = Mathf.Clamp(end, StartDistance, FinishDistance);
            if (SegmentDefinitions[segment.Type].FixedLength)
            {
                var length = segment.Length;
                segment.EndDistance = Mathf.Clamp(end, StartDistance + length, FinishDistance);
                segment.StartDistance = segment.EndDistance - length;
            }
            else
            {
                var definitions = SegmentDefinitions[segment.Type];
                segment.EndDistance = Mathf.Clamp(end, StartDistance + definitions.MinLength, FinishDistance);
                segment.StartDistance = Mathf.Clamp(segment.StartDistance, segment.EndDistance - definitions.MaxLength, segment.EndDistance - definitions.MinLength);
            }
            
            SaveUpdatedSegment(segment);
        }

        /// <summary>
        /// Logs and refuses if the type cannot fit the route, and ignores fixed-length types, Climb
        /// included. Otherwise the value is clamped to [min, min(max, route length)] and only the
        /// end moves.
        /// </summary>
        public void SetLength(float value, SegmentData segment)
        {
            if (SegmentDefinitions[segment.Type].MinLength > CleanRouteLength)
            {
                Log.Error($"Cannot set length of segment type {segment.Type} because its minimum length exceeds the clean route length.");
                return;
            }

            if (SegmentDefinitions[segment.Type].FixedLength)
                return;

            value = Mathf.Clamp(value, SegmentDefinitions[segment.Type].MinLength, Mathf.Min(SegmentDefinitions[segment.Type].MaxLength, CleanRouteLength));
            // Capped at the finish, so the result can be shorter than asked: a roll starting at
            // 4000 on a 0–5000 route asked for 2000 ends at 5000 with length 1000.
            segment.EndDistance = Math.Min(segment.StartDistance + value, FinishDistance);
            
            SaveUpdatedSegment(segment);
        }

        public void LoadSegments(List<ARSegmentKeyPointData> serializedSegments)
        {
            // Null keeps the current segments untouched.
            if (serializedSegments == null)
                return;
            
            // The snapshot is needed because DeleteSegment mutates segments.
            foreach (var segment in segments.ToList())
            {
                DeleteSegment(segment);
            }

            // Grade and gain are recomputed by AddSegment, not loaded. A later entry of the same
            // type replaces an earlier one. An unknown type string throws from FromApiType after
            // the old segments are already gone.
            foreach (var segmentData in serializedSegments)
            {
                var segment = new SegmentData
                {
                    Type = SegmentData.FromApiType((segmentData.Type)),
                    StartDistance = segmentData.StartDistance,
                    EndDistance = segmentData.EndDistance,
                    ClimbCategory = segmentData.ClimbCategory
                };
                AddSegment(segment);
            }
        }

        public List<ARSegmentKeyPointData> SerializeSegments()
        {
            // Written in start-distance order. Grade and gain are not included, since they are
            // derived on load.
            return segments
                .OrderBy(s => s.StartDistance)
                .Select(s => new ARSegmentKeyPointData
                {
                    StartDistance = s.StartDistance,
                    EndDistance = s.EndDistance,
                    Type = SegmentData.ToApiType(s.Type),
                    ClimbCategory = s.ClimbCategory
                })
                .ToList();
        }

        private void UpdateSegmentMetrics(SegmentData segment)
        {
            if(segment == null) return;
            
            segment.AverageGrade = CalculateAverageGrade(segment.StartDistance, segment.EndDistance);
            segment.ElevationGain = CalculateElevationGain(segment.StartDistance, segment.EndDistance);
        }

        /// <summary>
        /// Sums only the rises between consecutive points, starting from the interpolated elevation
        /// at startDistance, walking the spline's stored points between the two indices and ending
        /// at the interpolated elevation at endDistance. Descents never subtract: a path 100, 110,
        /// 105, 120 gives 10 + 15 = 25, not the net 20.
        /// </summary>
        private float CalculateElevationGain(float startDistance, float endDistance)
        {
            if (rawHeightProfile == null || rawHeightProfile.Count == 0)
                return 0f;

            int startIndex = rawHeightProfile.Index(startDistance);
            int endIndex = rawHeightProfile.Index(endDistance);
            
            float lastY = (float)rawHeightProfile.Y(startDistance);
            float totalGain = 0f;
            
            for (int i = startIndex; i < endIndex; i++)
            {
                float y = (float)rawHeightProfile.YAt(i);
                
                float diff = y - lastY;
                if (diff > 0)
                    totalGain += diff;
                
                lastY = y;
            }
            
            float lastDiff = (float)rawHeightProfile.Y(endDistance) - lastY;
            if (lastDiff > 0)
                totalGain += lastDiff;

            return totalGain;
        }

        /// <summary>
        /// Net rise over horizontal distance as a percentage: 100 to 130 over 1000 gives 3. Zero or
        /// negative length returns 0 instead of dividing by it.
        /// </summary>
        private float CalculateAverageGrade(float startDistance, float endDistance)
        {
            if (rawHeightProfile == null || rawHeightProfile.Count == 0)
                return 0f;

            float startElevation = (float)rawHeightProfile.Y(startDistance);
            float endElevation = (float)rawHeightProfile.Y(endDistance);
            
            float horizontalDistance = endDistance - startDistance;
            if (horizontalDistance <= 0)
                return 0f;
            
            return (endElevation - startElevation) / horizontalDistance * 100f;
        }
    }
}
