/*
 * Maps each ARModelType to a prefab under a Resources folder. Each prefab is loaded on its first
 * request and kept in a per-instance field, so later requests for the same type reuse it.
 * GetPrefab does the lookup and caching, and GetModel builds on it by instantiating a fresh copy
 * under a given parent. The path strings are static and shared, while the cached prefabs belong to
 * each loader instance, so two loaders each fill their own cache. A type with no case yields no
 * prefab.
 */
using UnityEngine;

namespace Sydenor.Backend.AR.Controller
{
    public class ARModelPrefabLoader
    {
        /// <summary>
        /// Paths are relative to a Resources folder and have no file extension, as Resources.Load
        /// expects. The segment prefabs sit under RRS, while all the others sit under Prefabs.
        /// </summary>
        private static readonly string StartLinePath = "Prefabs/StartLine";
        private static readonly string FinishLinePath = "Prefabs/FinishLine";
        private static readonly string SplitPath = "Prefabs/Split";
        private static readonly string LaneWidthPath = "Prefabs/LaneWidthLimits";
        private static readonly string LightDirectionPath = "Prefabs/LightDirection";
        private static readonly string LightIntensityPath = "Prefabs/LightIntensity";
        private static readonly string ShadeLightPath = "Prefabs/ShadeLightingInternal";
        private static readonly string ShadeLightStartPath = "Prefabs/ShadeLightingStart";
        private static readonly string ShadeLightEndPath = "Prefabs/ShadeLightingEnd";
        private static readonly string RiderPrefabPath = "Prefabs/RiderHelper";
        private static readonly string RouteMeshPath = "Prefabs/RouteMesh";
        private static readonly string EditDistanceHelperPath = "Prefabs/editDistanceHelper";
        private static readonly string VisibilityHelperPath = "Prefabs/visibilityHelper";
        private static readonly string VisibilityValueHelperPath = "Prefabs/visibilityValueHelper";
        private static readonly string SoundTriggerHelperPath = "Prefabs/SoundTriggerManipulator";
        private static readonly string SprintSegmentStartPrefabPath = "RRS/pref_rrs_sprint_start";
        private static readonly string SprintSegmentFinishPrefabPath = "RRS/pref_rrs_sprint_finish";
        private static readonly string ClimbSegmentStartPrefabPath = "RRS/pref_rrs_climb_start";
        private static readonly string ClimbSegmentFinishPrefabPath = "RRS/pref_rrs_climb_finish";
        private static readonly string RollingSegmentStartPrefabPath = "RRS/pref_rrs_rolling_start";
        private static readonly string RollingSegmentFinishPrefabPath = "RRS/pref_rrs_rolling_finish";

        /// <summary>
        /// These are lazily filled caches, one per path above. Each stays null until its type is
        /// first requested, and stays null after any load that finds nothing.
        /// </summary>
        private GameObject startLine;
        private GameObject finishLine;
        private GameObject split;
        private GameObject laneWidth;
        private GameObject lightDirection;
        private GameObject lightIntensity;
        private GameObject shadeLight;
        private GameObject shadeLightStart;
        private GameObject shadeLightEnd;
        private GameObject riderPrefab;
        private GameObject routeMesh;
        private GameObject editDistanceHelper;
        private GameObject visibilityHelper;
        private GameObject visibilityValueHelper;
        private GameObject soundTriggerHelper;
        private GameObject sprintSegmentStart;
        private GameObject sprintSegmentFinish;
        private GameObject climbSegmentStart;
        private GameObject climbSegmentFinish;
        private GameObject rollingSegmentStart;
        private GameObject rollingSegmentFinish;

        /// <summary>
        /// Returns the loaded prefab asset itself, not a copy, so any change made to the result
        /// affects every later caller and every later instantiation. Use GetModel to get a scene
        /// instance instead.
        /// </summary>
        public GameObject GetPrefab(ARModelType type)
        {
            switch (type)
            {
                case ARModelType.VisibilityHelper:
                    // Each case tests the cached object with Unity's bool conversion, which is
                    // false both for null and for destroyed objects. A missing resource or a
                    // destroyed asset therefore makes the next call try Resources.Load again. A
                    // successful load is stored by the assignment inside the expression and
                    // returned in the same step.
                    return visibilityHelper ? visibilityHelper : visibilityHelper = Resources.Load<GameObject>(VisibilityHelperPath);
                case ARModelType.EditDistanceHelper:
                    return editDistanceHelper ? editDistanceHelper : editDistanceHelper = Resources.Load<GameObject>(EditDistanceHelperPath);
                case ARModelType.FinishLine:
                    return finishLine ? finishLine : finishLine = Resources.Load<GameObject>(FinishLinePath);
                case ARModelType.StartLine:
                    return startLine ? startLine : startLine = Resources.Load<GameObject>(StartLinePath);
                case ARModelType.Split:
                    return split ? split : split = Resources.Load<GameObject>(SplitPath);
                case ARModelType.LaneWidth:
                    return laneWidth ? laneWidth : laneWidth = Resources.Load<GameObject>(LaneWidthPath);
                case ARModelType.LightDirection:
                    return lightDirection ? lightDirection : lightDirection = Resources.Load<GameObject>(LightDirectionPath);
                case ARModelType.ShadeLightStart:
                    return shadeLightStart ? shadeLightStart : shadeLightStart = Resources.Load<GameObject>(ShadeLightStartPath);
                case ARModelType.ShadeLightInternal:
                    // ShadeLightInternal is served from the shadeLight field and ShadeLightPath,
                    // whose names differ from the enum value.
                    return shadeLight ? shadeLight : shadeLight = Resources.Load<GameObject>(ShadeLightPath);
                case ARModelType.ShadeLightEnd:
                    return shadeLightEnd ? shadeLightEnd : shadeLightEnd = Resources.Load<GameObject>(ShadeLightEndPath);
                case ARModelType.LightIntensity:
                    return lightIntensity ? lightIntensity : lightIntensity = Resources.Load<GameObject>(LightIntensityPath);
                case ARModelType.RiderPrefab:
                    return riderPrefab ? riderPrefab : riderPrefab = Resources.Load<GameObject>(RiderPrefabPath);
                case ARModelType.RouteMesh:
                    return routeMesh ? routeMesh : routeMesh = Resources.Load<GameObject>(RouteMeshPath);
                case ARModelType.VisibilityValueHelper:
                    return visibilityValueHelper ? visibilityValueHelper : visibilityValueHelper = Resources.Load<GameObject>(VisibilityValueHelperPath);
                case ARModelType.SoundTriggerHelper:
                    return soundTriggerHelper ? soundTriggerHelper : soundTriggerHelper = Resources.Load<GameObject>(SoundTriggerHelperPath);
                case ARModelType.SprintSegmentStart:
                    return sprintSegmentStart ? sprintSegmentStart : sprintSegmentStart = Resources.Load<GameObject>(SprintSegmentStartPrefabPath);
                case ARModelType.SprintSegmentFinish:
                    return sprintSegmentFinish ? sprintSegmentFinish : sprintSegmentFinish = Resources.Load<GameObject>(SprintSegmentFinishPrefabPath);
                case ARModelType.ClimbSegmentStart:
                    return climbSegmentStart ? climbSegmentStart : climbSegmentStart = Resources.Load<GameObject>(ClimbSegmentStartPrefabPath);
                case ARModelType.ClimbSegmentFinish:
                    return climbSegmentFinish ? climbSegmentFinish : climbSegmentFinish = Resources.Load<GameObject>(ClimbSegmentFinishPrefabPath);
                case ARModelType.RollingSegmentStart:
                    return rollingSegmentStart ? rollingSegmentStart : rollingSegmentStart = Resources.Load<GameObject>(RollingSegmentStartPrefabPath);
                case ARModelType.RollingSegmentFinish:
                    return rollingSegmentFinish ? rollingSegmentFinish : rollingSegmentFinish = Resources.Load<GameObject>(RollingSegmentFinishPrefabPath);
                // Any enum value not listed above returns null, and nothing is cached for it.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates a new copy of the cached prefab as a child of parent on every call, so the
        /// prefab is loaded once but instances are never shared. GetPrefab must return a prefab for
        /// type, because Object.Instantiate throws ArgumentException when given null.
        /// </summary>
        public GameObject GetModel(ARModelType type, Transform parent)
        {
            return UnityEngine.Object.Instantiate(GetPrefab(type), parent);
        }
    }
}
