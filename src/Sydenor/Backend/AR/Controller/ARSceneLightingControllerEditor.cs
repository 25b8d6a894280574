/*
 * Keeps three keyframe tracks along a video route: lighting values, shading points that mark
 * shadow segments, and light direction as height and azimuth. Each track lives in a Guid-keyed
 * dictionary plus a frame-sorted list that is rebuilt after every add, modify or remove. Each
 * video frame, Update samples every track a little ahead of the current frame, blending between
 * neighbouring keys, and caches the results for CurrentDirection and GetLightData(). It also
 * spawns or destroys a helper object per key near the current frame and places it on the route
 * relative to the camera offset. Init must run before Update, since Update and the helper code use
 * the route, video sync and prefab loader it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Serialization;
using Sydenor.TransformationTools;
using SydenorLib.AR;
using SydenorLib.Utils;
using SydenorLib.Video;
using UnityEngine;

namespace Sydenor.Backend.AR.Controller
{
    /// <summary>
    /// The GameObject passed in is the parent under which prefabLoader.GetModel creates every
    /// helper instance.
    /// </summary>
    public class ARSceneLightingControllerEditor
    {
        /// <summary>
        /// End points of the temperature gradient in GetLightColor: Temperature 0 gives the first
        /// colour, 0.5 the second and 1 the third.
        /// </summary>
        private static readonly Color Color2700k = new(1.0f, 0.654902f, 0.3411765f);
        private static readonly Color Color4200k = new(1.0f, 0.8844638f, 0.6392157f);
        private static readonly Color Color6000k = new(1.0f, 0.9529412f, 0.9372549f);

        public GameObject GameObject => go;

        /// <summary>
        /// A key at frame f has a helper only while currentFrame lies strictly between f -
        /// VisibilityFramesAhead and f + VisibilityFramesBehind; see IsVisible.
        /// </summary>
        private const int VisibilityFramesAhead = 800;
        private const int VisibilityFramesBehind = 100;
        /// <summary>
        /// Width, in frames, of the fade that GetShadeData applies on either side of a shadow
        /// boundary.
        /// </summary>
        private const int SmoothShadeChangeFrames = 5;

        private ARModelPrefabLoader prefabLoader;
        private GameObject go;
        
        /// <summary>
        /// These dictionaries are the source of truth, keyed by Id; the sorted lists below are
        /// derived from them.
        /// </summary>
        private readonly Dictionary<Guid, ARLightingModel> lightingKeyPoints = new();
        private readonly Dictionary<Guid, ARShadingModel> shadingKeyPoints = new();
        private readonly Dictionary<Guid, ARLightDirectionModel> directionKeyPoints = new();
        
        private ARRoute route;
        private IVideoSync videoSync;
        private Vector3 cameraOffset;
        /// <summary>
        /// Set by each Update(Vector3, float) call and read by the per-model Update methods to
        /// force every helper's transform to be recomputed after the camera moves.
        /// </summary>
        private bool cameraOffsetChanged;
        private float currentFrame;
        
        /// <summary>
        /// Moves a direction helper's GroundPoint this far below the helper itself; see
        /// UpdateTransform(ARLightDirectionModel).
        /// </summary>
        private readonly Vector3 lightDirectionHelperYOffset = 0.15f * Vector3.up;
        
        /// <summary>
        /// Rebuilt by the Sort*KeyPoints methods as new lists in ascending Frame order. All
        /// interpolation loops and the neighbour searches depend on that order.
        /// </summary>
        private List<ARLightingModel> sortedLightingPoints = new();
        private List<ARShadingModel> sortedShadingPoints = new();
        private List<ARLightDirectionModel> sortedLightDirectionPoints = new();
        
        /// <summary>
        /// Preview points that are kept out of the dictionaries, so they are never serialized or
        /// interpolated. Update still refreshes their helpers.
        /// </summary>
        private ARLightingModel tempLightingPoint;
        private ARShadingModel tempShadingPoint;

        /// <summary>
        /// Called by RemoveKeyPoint when it moves a shadow boundary onto a neighbouring shading
        /// point. It receives the neighbour's backup taken before the change, then the changed
        /// neighbour.
        /// </summary>
        public Action<ARShadingModel, ARShadingModel> PushModifyHistoryAction;
        
        /// <summary>
        /// Sampled by Update. The default matches what GetDirectionValue returns when there are no
        /// direction keys.
        /// </summary>
        public (float height, float azimuth) CurrentDirection { get; private set; } = (50f, 180f);
        private ARLightingData CurrentLightData { get; set; } = ARLightingData.Default; 
        /// <summary>
        /// multi is the weight, from GetShadeData, with which GetLightData() blends the shading
        /// values over the global lighting values.
        /// </summary>
        private (ARShadingData data, float multi) CurrentShadeData { get; set; } = (ARShadingData.Default, 0f);

        public bool HelpersActive { get; set; } = true;
        
        public ARSceneLightingControllerEditor(GameObject go)
        {
            this.go = go;
        }

        /// <summary>
        /// Converts height (elevation above the horizontal, in degrees) and azimuth (degrees around
        /// the Y axis) to a unit vector. For example, height 0 and azimuth 0 give (0,0,1), height 0
        /// and azimuth 90 give (1,0,0), and height 90 gives (0,1,0).
        /// </summary>
        public static Vector3 GetVectorDirection(float height, float azimuth)
        {
            return new Vector3(
                Mathf.Cos(height * Mathf.Deg2Rad) * Mathf.Sin(azimuth * Mathf.Deg2Rad),
                Mathf.Sin(height * Mathf.Deg2Rad),
                Mathf.Cos(height * Mathf.Deg2Rad) * Mathf.Cos(azimuth * Mathf.Deg2Rad)
            ).normalized;
        }

        /// <summary>
        /// Inverse of GetVectorDirection. Asin yields a height in [-90, 90] and Atan2 an azimuth in
        /// [-180, 180], so an azimuth of 270 comes back as -90.
        /// </summary>
        public static (float height, float azimuth) GetParametricDirection(Vector3 vectorDirection)
        {
            vectorDirection.Normalize();
            return (
                Mathf.Asin(vectorDirection.y) * Mathf.Rad2Deg,
                Mathf.Atan2(vectorDirection.x, vectorDirection.z) * Mathf.Rad2Deg
            );
        }
        
        /// <summary>
        /// Temperature picks a point on a two-segment gradient. For example, 0.25 lands halfway
        /// between the first two colours and 0.75 halfway between the last two. Intensity then
        /// scales that colour up from black. Color.Lerp clamps t, so values outside [0, 1] stick to
        /// the ends.
        /// </summary>
        public static Color GetLightColor(ARLightingData data, float multiplier = 1f)
        {
            var lightPlasticityLerp = data.Temperature < 0.5f
                ? Color.Lerp(Color2700k, Color4200k, data.Temperature * 2f)
                : Color.Lerp(Color4200k, Color6000k, data.Temperature * 2f - 1f);
            
            var lightIntensityLerp = Color.Lerp(Color.black, lightPlasticityLerp, data.Intensity);

            return lightIntensityLerp;
        }

        /// <summary>
        /// Must be called before Update or any helper is spawned, because those paths read route,
        /// videoSync and prefabLoader.
        /// </summary>
        public void Init(ARModelPrefabLoader prefabLoader, ARRoute route, IVideoSync videoSync)
        {
            this.route = route;
            this.videoSync = videoSync;
            this.prefabLoader = prefabLoader;
        }

        /// <summary>
        /// Goes through RemoveKeyPoint so that helper instances are destroyed and the sorted lists
        /// are rebuilt. ToList takes a copy first, because removing from a dictionary while
        /// enumerating it throws. Removing shading points one by one can still fire
        /// PushModifyHistoryAction for points that have not been removed yet. The temp preview
        /// points are left alone.
        /// </summary>
        public void Clean()
        {
            foreach (var key in lightingKeyPoints.Values.ToList())
            {
                RemoveKeyPoint(key.Id);
            }

            foreach (var key in shadingKeyPoints.Values.ToList())
            {
                RemoveKeyPoint(key.Id);
            }

            foreach (var key in directionKeyPoints.Values.ToList())
            {
                RemoveKeyPoint(key.Id);
            }
        }

        public void AddIntensityKeyPoint(ARLightingModel keyPoint)
        {
            // The indexer adds a new entry or replaces the one stored under the same Id.
            lightingKeyPoints[keyPoint.Id] = keyPoint;
            SortIntensityKeyPoints();
        }

        public void AddShadingKeyPoint(ARShadingModel keyPoint)
        {
            shadingKeyPoints[keyPoint.Id] = keyPoint;
            SortShadingKeyPoints();
        }

        public void AddDirectionKeyPoint(ARLightDirectionModel keyPoint)
        {
            directionKeyPoints[keyPoint.Id] = keyPoint;
            SortDirectionKeyPoints();
        }

        /// <summary>
        /// Copies the new values into the stored object instead of replacing it, so that the helper
        /// instance and any held references stay attached. An unknown id throws
        /// KeyNotFoundException. The caller's newPointData gets its Id overwritten. The track is
        /// re-sorted because Frame may have changed.
        /// </summary>
        public ARLightingModel ModifyIntensityKeyPoint(Guid id, ARLightingModel newPointData)
        {
            var originData = lightingKeyPoints[id];
            newPointData.Id = id;
            originData.Restore(newPointData);
            
            SortIntensityKeyPoints();

            return originData;
        }
        
        public ARShadingModel ModifyShadingKeyPoint(Guid id, ARShadingModel newPointData)
        {
            var originData = shadingKeyPoints[id];
            newPointData.Id = id;
            originData.Restore(newPointData);
            
            SortShadingKeyPoints();

            return originData;
        }

        public ARLightDirectionModel ModifyDirectionKeyPoint(Guid id, ARLightDirectionModel newPointData)
        {
            var originData = directionKeyPoints[id];
            newPointData.Id = id;
            originData.Restore(newPointData);
            
            SortDirectionKeyPoints();

            return originData;
        }
        
        /// <summary>
        /// Returns null when the id is not in this track.
        /// </summary>
        public ARLightingModel GetIntensityKeyPoint(Guid id)
        {
            lightingKeyPoints.TryGetValue(id, out var value);
            return value;
        }
        
        public ARShadingModel GetShadingKeyPoint(Guid id)
        {
            shadingKeyPoints.TryGetValue(id, out var value);
            return value;
        }

        public ARLightDirectionModel GetDirectionKeyPoint(Guid id)
        {
            directionKeyPoints.TryGetValue(id, out var value);
            return value;
        }

        /// <summary>
        /// There are four cases. Null to null does nothing. Going from a point to null destroys its
        /// helper. Null to a point adopts that object, lets Update spawn a helper if it is in view,
        /// and disables that helper's colliders. A point to a point copies the values into the
        /// existing object with Restore, so its helper is kept and refreshed.
        /// </summary>
        public ARLightingModel TempLightingPoint
        {
            get => tempLightingPoint;
            set
            {
                if (tempLightingPoint == null && value == null) return;
                    
                if (tempLightingPoint != null && value == null)
                {
                    if (tempLightingPoint.Instance != null)
                    {
                        tempLightingPoint.DestroyInstance();
                    }

                    tempLightingPoint = null;
                }
                else if (tempLightingPoint == null && value != null)
                {
                    tempLightingPoint = value;
                    Update(tempLightingPoint);
                    if (tempLightingPoint.Instance != null)
                    {
                        tempLightingPoint.Instance.GetComponentsInChildren<Collider>().ForEach(x => x.enabled = false);
                    }
                }
                else
                {
                    tempLightingPoint.Restore(value);
                    Update(tempLightingPoint);
                }
            }
        }
        
        /// <summary>
        /// Same four cases as TempLightingPoint. When InShadow changes, the Update call swaps the
        /// helper prefab.
        /// </summary>
        public ARShadingModel TempShadingPoint
        {
            get => tempShadingPoint;
            set
            {
                if (tempShadingPoint == null && value == null) return;
                    
                if (tempShadingPoint != null && value == null)
                {
                    if (tempShadingPoint.Instance != null)
                    {
                        tempShadingPoint.DestroyInstance();
                    }

                    tempShadingPoint = null;
                }
                else if (tempShadingPoint == null && value != null)
                {
                    tempShadingPoint = value;
                    Update(tempShadingPoint);
                    if (tempShadingPoint.Instance != null)
                    {
                        tempShadingPoint.Instance.GetComponentsInChildren<Collider>().ForEach(x => x.enabled = false);
                    }
                }
                else
                {
                    tempShadingPoint.Restore(value);
                    Update(tempShadingPoint);
                }
            }
        }

        /// <summary>
        /// Blends the cached global lighting toward the cached shading values by multi. For
        /// example, a global Intensity of 0.8, a shading Intensity of 0.2 and multi 0.25 give 0.65.
        /// When multi is 0 or below, the result is a plain copy of the global values.
        /// </summary>
        public ARLightingData GetLightData()
        {
            var globalData = CurrentLightData;
            var shadingData = CurrentShadeData;
            var data = new ARLightingData();

            if (shadingData.multi > 0f)
            {
                data.Ambient = Mathf.Lerp(
                    globalData.Ambient, 
                    shadingData.data.Ambient,
                    shadingData.multi
                );
                data.Intensity = Mathf.Lerp(
                    globalData.Intensity,
                    shadingData.data.Intensity,
                    shadingData.multi
                );
                data.ShadowStrength = Mathf.Lerp(
                    globalData.ShadowStrength,
                    shadingData.data.ShadowStrength,
                    shadingData.multi
                );
                data.Temperature = Mathf.Lerp(
                    globalData.Temperature,
                    shadingData.data.Temperature,
                    shadingData.multi
                );
            }
            else
            {
                data.Ambient = globalData.Ambient;
                data.Intensity = globalData.Intensity;
                data.ShadowStrength = globalData.ShadowStrength;
                data.Temperature = globalData.Temperature;
            } 
            
            return data;
        }

        /// <summary>
        /// Returns the current sorted list itself. Each re-sort assigns a new list, so a caller
        /// that keeps this reference holds a snapshot that later edits do not change.
        /// </summary>
        public IReadOnlyCollection<ARLightingModel> GetIntensityKeyPoints()
        {
            return sortedLightingPoints;
        }
        
        public IReadOnlyCollection<ARShadingModel> GetShadingKeyPoints()
        {
            return sortedShadingPoints;
        }

        public IReadOnlyCollection<ARLightDirectionModel> GetDirectionKeyPoints()
        {
            return sortedLightDirectionPoints;
        }

        /// <summary>
        /// Searches the direction, shading and lighting tracks in that order and removes the first
        /// match. Returns false if no track holds the id.
        /// </summary>
        public bool RemoveKeyPoint(Guid id)
        {
            if (directionKeyPoints.Remove(id, out var directionKeyPoint))
            {
                directionKeyPoint.DestroyInstance();
                SortDirectionKeyPoints();
                return true;
            }

            if (shadingKeyPoints.Remove(id, out var shadingKeyPoint))
            {
                shadingKeyPoint.DestroyInstance();
                SortShadingKeyPoints();

                // InShadow true marks a point that starts a shadow segment and false one that ends
                // it (see the prefab choice in Instantiate); null marks a point inside a segment.
                // When a boundary is removed, the start moves to the next point, or the end to the
                // previous one, but only if that neighbour has no boundary of its own. The lookup
                // runs after the re-sort, so the removed point is not found again.
                if (shadingKeyPoint.InShadow.HasValue)
                {
                    var removedFrame = shadingKeyPoint.Frame;

                    if (shadingKeyPoint.InShadow.Value)
                    {
                        var nextShadeKeyPoint = GetPointAfterFrame(removedFrame);

                        if (nextShadeKeyPoint != null && !nextShadeKeyPoint.InShadow.HasValue)
                        {
                            var oldPoint = nextShadeKeyPoint.Backup();
                            nextShadeKeyPoint.InShadow = true;
                            PushModifyHistoryAction?.Invoke(oldPoint, nextShadeKeyPoint);
                        }
                    }
                    else
                    {
                        var prevShadeKeyPoint = GetPointBeforeFrame(removedFrame);

                        if (prevShadeKeyPoint != null && !prevShadeKeyPoint.InShadow.HasValue)
                        {
                            var oldPoint = prevShadeKeyPoint.Backup();
                            prevShadeKeyPoint.InShadow = false;
                            PushModifyHistoryAction?.Invoke(oldPoint, prevShadeKeyPoint);
                        }
                    }
                }
                
                return true;
            }

            if (lightingKeyPoints.Remove(id, out var intensityKeyPoint))
            {
                intensityKeyPoint.DestroyInstance();
                SortIntensityKeyPoints();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans the sorted shading list backwards for the last point with a strictly smaller
        /// frame. A point at exactly the same frame is skipped. Returns null if none exists.
        /// </summary>
        private ARShadingModel GetPointBeforeFrame(float frame)
        {
            for (var i = sortedShadingPoints.Count - 1; i >= 0; i--)
            {
                if (sortedShadingPoints[i].Frame < frame) return sortedShadingPoints[i];
            }

            return null;
        }
        
        /// <summary>
        /// Forward counterpart of GetPointBeforeFrame: returns the first point with a strictly
        /// greater frame, or null.
        /// </summary>
        private ARShadingModel GetPointAfterFrame(float frame)
        {
            for (var i = 0; i < sortedShadingPoints.Count; i++)
            {
                if (sortedShadingPoints[i].Frame > frame) return sortedShadingPoints[i];
            }

            return null;
        }

        /// <summary>
        /// The value holds the first key before the first frame and the last key after the last
        /// frame. Between keys it is interpolated linearly. For example, keys at frame 0 (height
        /// 10, azimuth 350) and frame 100 (height 30, azimuth 10) give height 20 and azimuth 360 at
        /// frame 50. Earlier checks guarantee prev.Frame &lt;= frame &lt; next.Frame, so keys that
        /// share a frame never cause a divide by zero.
        /// </summary>
        public (float height, float azimuth) GetDirectionValue(float frame)
        {
            if (directionKeyPoints.Count == 0)
            {
                return (50f, 180f);
            }
            
            if (frame <= sortedLightDirectionPoints[0].Frame)
            {
                return (sortedLightDirectionPoints[0].Height, sortedLightDirectionPoints[0].Azimuth);
            }
                
            for (var i = 1; i < sortedLightDirectionPoints.Count; i++)
            {
                if (frame < sortedLightDirectionPoints[i].Frame)
                {
                    var prevKeyPoint = sortedLightDirectionPoints[i - 1];
                    var nextKeyPoint = sortedLightDirectionPoints[i];
                    var t = (frame - prevKeyPoint.Frame) / (nextKeyPoint.Frame - prevKeyPoint.Frame);

                    return (
                        Mathf.Lerp(prevKeyPoint.Height, nextKeyPoint.Height, t),
                        LerpAzimuth(prevKeyPoint.Azimuth, nextKeyPoint.Azimuth, t)
                    );
                }
            }
            
            return (sortedLightDirectionPoints.Last().Height, sortedLightDirectionPoints.Last().Azimuth);
        }
        
        /// <summary>
        /// Interpolates along the shorter arc. C# % keeps the sign of b - a, so negative
        /// differences are first shifted into [0, 360) and then into (-180, 180]. For example, a =
        /// 350 and b = 10 give diff -340, then 20, so the result is 350 + 20t. The result is not
        /// wrapped and can fall outside [0, 360).
        /// </summary>
        private float LerpAzimuth(float a, float b, float t)
        {
            float diff = b - a;
            diff %= 360f;
            if (diff < 0f) diff += 360f;
            if (diff > 180f) diff -= 360f;

            return a + diff * t;
        }

        /// <summary>
        /// Same clamping and piecewise-linear scheme as GetDirectionValue, applied to all four
        /// lighting values. An empty track yields ARLightingData.Default.
        /// </summary>
        public ARLightingData GetLightData(float frame)
        {
            if (lightingKeyPoints.Count == 0)
            {
                return ARLightingData.Default;
            }
            
            if (frame <= sortedLightingPoints[0].Frame)
            {
                return sortedLightingPoints[0].CreateLightingData();
            }
                
            for (var i = 1; i < sortedLightingPoints.Count; i++)
            {
                if (frame < sortedLightingPoints[i].Frame)
                {
                    var prevKeyPoint = sortedLightingPoints[i - 1];
                    var nextKeyPoint = sortedLightingPoints[i];
                    var t = (frame - prevKeyPoint.Frame) / (nextKeyPoint.Frame - prevKeyPoint.Frame);
                    
                    return new ARLightingData
                    {
                        Intensity = Mathf.Lerp(prevKeyPoint.Intensity, nextKeyPoint.Intensity, t),
                        ShadowStrength = Mathf.Lerp(prevKeyPoint.ShadowStrength, nextKeyPoint.ShadowStrength, t),
                        Ambient = Mathf.Lerp(prevKeyPoint.Ambient, nextKeyPoint.Ambient, t),
                        Temperature = Mathf.Lerp(prevKeyPoint.Temperature, nextKeyPoint.Temperature, t),
                    };
                }
            }

            return sortedLightingPoints.Last().CreateLightingData();
        }

        /// <summary>
        /// Returns the shading values at frame together with a weight from 0 to 1. The values are
        /// interpolated between the two sorted points around frame, of any kind. The weight comes
        /// only from the boundary points, where InShadow has a value.
        /// </summary>
        public (ARShadingData, float) GetShadeData(float frame)
        {
            if (shadingKeyPoints.Count == 0)
            {
                return (ARShadingData.Default, 0f);
            }
                
            var inShadow = false;
            var prevShadePointFrame = 0f;
            var nextShadePointFrame = 0f;
            var prevInShadow = false;
            var nextInShadow = false;
            float lerpFactor = 0;
            
            ARShadingData shadeData;
            int nextShadeIndex = -1;
            ARShadingModel lastPoint;

            // At each boundary the window shifts. nextInShadow and nextShadePointFrame then
            // describe this boundary, inShadow and prevShadePointFrame the boundary before it, and
            // prevInShadow the one before that. inShadow is therefore the state in force between
            // the previous boundary and this one. All of these start as false and 0 until a
            // boundary has been seen.
            for (var i = 0; i < sortedShadingPoints.Count; i++)
            {
                if (sortedShadingPoints[i].InShadow.HasValue)
                {
                    prevInShadow = inShadow;
                    inShadow = nextInShadow;
                    nextInShadow = sortedShadingPoints[i].InShadow.Value;
                    prevShadePointFrame = nextShadePointFrame;
                    nextShadePointFrame = sortedShadingPoints[i].Frame;
                }
                
                // Records the first point after frame, which becomes the upper neighbour for
                // interpolating the values.
                if (frame < sortedShadingPoints[i].Frame && nextShadeIndex < 0)
                {
                    nextShadeIndex = i;
                }
                
                // This is true at the first boundary lying after frame, so frame sits between the
                // previous boundary and this one.
                if (frame < nextShadePointFrame)
                {
                    var nextPoint = sortedShadingPoints[nextShadeIndex];
                    var prevPoint = nextShadeIndex > 0 ? sortedShadingPoints[nextShadeIndex - 1] : nextPoint;
                    var t = (frame - prevPoint.Frame) / (nextPoint.Frame - prevPoint.Frame);

                    shadeData = new ARShadingData
                    {
                        Intensity = Mathf.Lerp(prevPoint.Intensity, nextPoint.Intensity, t),
                        ShadowStrength = Mathf.Lerp(prevPoint.ShadowStrength, nextPoint.ShadowStrength, t),
                        Ambient = Mathf.Lerp(prevPoint.Ambient, nextPoint.Ambient, t),
                        Temperature = Mathf.Lerp(prevPoint.Temperature, nextPoint.Temperature, t),
                        InShadow = inShadow
                    };
                    
                    var framesAheadNextShadePoint = nextShadePointFrame - frame;
                    var framesFromPrevShadePoint = frame - prevShadePointFrame;

                    // Inside a shadow segment the weight is 1. Outside, it is 0 unless frame lies
                    // within SmoothShadeChangeFrames of a boundary.
                    if (inShadow)
                    {
                        lerpFactor = 1f;
                    }
                    else if (framesAheadNextShadePoint >= SmoothShadeChangeFrames && framesFromPrevShadePoint >= SmoothShadeChangeFrames)
                    {
                        lerpFactor = 0f;
                    }
                    else
                    {
                        var aheadFactor = 0f;
                        var behindFactor = 0f;
                        
                        // The weight ramps up before a shadow starts. With the next boundary at
                        // 100 as a start and frame 98, it is 2 frames ahead, so Lerp(1, 0, 0.4) =
                        // 0.6. Near an end boundary the weight stays 0.
                        if (framesAheadNextShadePoint < SmoothShadeChangeFrames)
                        {
                            if (!nextInShadow)
                            {
                                aheadFactor = 0f;
                            }
                            else
                            {
                                aheadFactor = Mathf.Lerp(1f, 0f, framesAheadNextShadePoint / SmoothShadeChangeFrames);
                            }
                        }
                        else if (framesFromPrevShadePoint < SmoothShadeChangeFrames)
                        {
                            if (!prevInShadow)
                            {
                                behindFactor = 0f;
                            }
                            else
                            {
                                behindFactor = Mathf.Lerp(1f, 0f, framesFromPrevShadePoint / SmoothShadeChangeFrames);
                            }
                        }
                        
                        lerpFactor = Mathf.Max(aheadFactor, behindFactor);
                    }
                    
                    return (shadeData, lerpFactor);
                }
            }
            
            // The loop falls through here when frame is at or past the last boundary. In that case
            // the values are the last point's own values, not interpolated.
            lastPoint = sortedShadingPoints.Last();
            shadeData = lastPoint.CreateShadingData();
            // When the last point lies inside a segment, the state from the last boundary applies
            // fully, with no fade.
            if (!lastPoint.InShadow.HasValue)
            {
                shadeData.InShadow = nextInShadow;
                lerpFactor = nextInShadow ? 1 : 0;
            }
            else
            {
                // Distance past the last boundary. A start keeps the weight at 1. An end fades
                // from 1 to 0 over SmoothShadeChangeFrames if shadow was in force before it; after
                // that fade, or with no shadow before, the weight stays 0.
                var framesBehindNextShadePoint = frame - nextShadePointFrame;
                
                if (lastPoint.InShadow.Value)
                {
                    lerpFactor = 1f;
                }
                else if (framesBehindNextShadePoint < SmoothShadeChangeFrames)
                {
                    if (!inShadow)
                    {
                        lerpFactor = 0f;
                    }
                    else
                    {
                        lerpFactor = Mathf.Lerp(1f, 0f, framesBehindNextShadePoint / SmoothShadeChangeFrames);
                    }
                }
            }

            return (shadeData, lerpFactor);
        }

        /// <summary>
        /// Call once per video frame. The helpers use currentFrame for visibility, but the lighting
        /// is sampled ahead: the frame is converted to a route distance, 8 is added, and the result
        /// is converted back to a frame.
        /// </summary>
        public void Update(Vector3 cameraOffset, float currentFrame)
        {
            // This is compared before the field is overwritten, so the per-model Update calls
            // below know whether to move every helper.
            cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;
            this.currentFrame = currentFrame;
            
            var extendedFrame = videoSync.GetDistanceForVideoFrame(currentFrame) + 8f;
            var frame = videoSync.GetVideoFrameAtDistance(extendedFrame);
            CurrentDirection = GetDirectionValue(frame);
            CurrentLightData = GetLightData(frame);
            CurrentShadeData = GetShadeData(frame);

            foreach (var keyPoint in lightingKeyPoints.Values)
            {
                Update(keyPoint);
            }
            
            foreach (var keyPoint in shadingKeyPoints.Values)
            {
                Update(keyPoint);
            }
            
            foreach (var keyPoint in directionKeyPoints.Values)
            {
                Update(keyPoint);
            }
            
            if (tempLightingPoint != null) Update(tempLightingPoint);
            if (tempShadingPoint != null) Update(tempShadingPoint);
        }

        /// <summary>
        /// Spawns the helper when it is visible and helpers are active, and destroys it otherwise.
        /// It then tints the helper's renderers with the key's own light colour. The transform is
        /// recomputed only for a fresh instance, a camera offset change or a model that asks for
        /// it.
        /// </summary>
        public void Update(ARLightingModel model)
        {
            var instantiated = false;
            var shouldInstantiate = ShouldInstantiate(model, model.Frame);

            if (model.Instance == null && shouldInstantiate)
            {
                instantiated = Instantiate(model);
            }
            else if (model.Instance != null && !shouldInstantiate)
            {
                model.DestroyInstance();
            }
            
            if (model.Instance != null)
            {
                model.Instance.GetComponentsInChildren<Renderer>().ForEach(x =>
                {
                    x.material.SetColor("_EmissionColor", GetLightColor(model.CreateLightingData()));
                });
            }
            
            if (instantiated || cameraOffsetChanged || model.NeedsUpdateTransform)
            {
                UpdateTransform(model);
            }
        }

        public void Update(ARShadingModel model)
        {
            var instantiated = false;
            
            // The helper prefab depends on InShadow: start, end or inside a segment. An instance
            // whose name does not contain the expected prefab name is destroyed here so that the
            // correct prefab is spawned below.
            if (model.Instance != null)
            {
                var modelType = ARModelType.ShadeLightInternal;
                if (model.InShadow.HasValue)
                {
                    modelType = model.InShadow.Value ? ARModelType.ShadeLightStart : ARModelType.ShadeLightEnd;
                }
                
                var prefab = prefabLoader.GetPrefab(modelType);
                
                if (!model.Instance.name.Contains(prefab.name))
                {
                    model.DestroyInstance();
                }
            }
            
            var shouldInstantiate = ShouldInstantiate(model, model.Frame);
            
            if (model.Instance == null && shouldInstantiate)
            {
                instantiated = Instantiate(model);
            }
            else if (model.Instance != null && !shouldInstantiate)
            {
                model.DestroyInstance();
            }
            
            if (model.Instance != null)
            {
                model.Instance.GetComponentsInChildren<Renderer>().ForEach(x =>
                {
                    x.material.SetColor("_EmissionColor", GetLightColor(model.CreateLightingData()));
                });
            }
            
            if (instantiated || cameraOffsetChanged || model.NeedsUpdateTransform)
            {
                UpdateTransform(model);
            }
        }
        
        /// <summary>
        /// The rotation is recomputed on every call, even while no instance exists. It is stored
        /// only when it changes, and a change flags the transform for an update.
        /// </summary>
        public void Update(ARLightDirectionModel model)
        {
            var instantiated = false;
            var shouldInstantiate = ShouldInstantiate(model, model.Frame);

            if (model.Instance == null && shouldInstantiate)
            {
                instantiated = Instantiate(model);
            }
            else if (model.Instance != null && !shouldInstantiate)
            {
                model.DestroyInstance();
            }

            // Uses the angle from vertical (90 - height), with x and z negated. For example,
            // height 90 and azimuth 0 give a forward vector of (0,0,-1), and height 45 and azimuth
            // 0 give about (0, 0.71, -0.71).
            var height = (90 - model.Height) * Mathf.Deg2Rad;
            var azimuth = model.Azimuth * Mathf.Deg2Rad;
            
            var rotationOffset = Quaternion.LookRotation(new Vector3(
                    -Mathf.Cos(height) * Mathf.Sin(azimuth),
                    Mathf.Sin(height),
                    -Mathf.Cos(height) * Mathf.Cos(azimuth)
                ).normalized
            );

            if (model.RotationOffset != rotationOffset)
            {
                model.RotationOffset = rotationOffset;
                model.NeedsUpdateTransform = true;
            }

            if (instantiated || cameraOffsetChanged || model.NeedsUpdateTransform)
            {
                UpdateTransform(model);
            }
        }

        /// <summary>
        /// Places the helper at the rider's route position for the model's corrected frame, plus
        /// PositionOffset rotated into the trajectory orientation. Subtracting cameraOffset makes
        /// the position relative to the camera. Does nothing without an instance.
        /// </summary>
        private void UpdateTransform(ARLightingModel model)
        {
            if (model.Instance == null) return;
            
            var correctFrame = model.GetCorrectFrame();
            var orientation = route.GetTrajectoryOrientation(correctFrame);
            var p0 = route.GetMainRiderPosition(correctFrame);
            var mappedOffset = orientation * model.PositionOffset;
            
            model.SetPosition(p0 + mappedOffset - cameraOffset);
            model.SetRotation(orientation);
            model.SetLocalScale(Vector3.one);
            model.NeedsUpdateTransform = false;
        }
        
        /// <summary>
        /// Positions the helper like the lighting variant, but turns it by its own light rotation
        /// instead of the trajectory, and drops its GroundPoint by lightDirectionHelperYOffset.
        /// </summary>
        private void UpdateTransform(ARLightDirectionModel model)
        {
            if (model.Instance == null) return;
            
            var correctFrame = model.GetCorrectFrame();
            var orientation = route.GetTrajectoryOrientation(correctFrame);
            var p0 = route.GetMainRiderPosition(correctFrame);
            var mappedOffset = orientation * model.PositionOffset;
            
            model.SetPosition(p0 + mappedOffset - cameraOffset);
            model.SetRotation(model.RotationOffset);
            model.SetLocalScale(Vector3.one);
            model.GroundPoint.transform.position = model.Instance.transform.position - lightDirectionHelperYOffset;
            model.NeedsUpdateTransform = false;
        }

        private void UpdateTransform(ARShadingModel model)
        {
            if (model.Instance == null) return;
            
            var correctFrame = model.GetCorrectFrame();
            var orientation = route.GetTrajectoryOrientation(correctFrame);
            var p0 = route.GetMainRiderPosition(correctFrame);
            var mappedOffset = orientation * model.PositionOffset;
            
            model.SetPosition(p0 + mappedOffset - cameraOffset);
            model.SetRotation(orientation);
            model.SetLocalScale(Vector3.one);
            model.NeedsUpdateTransform = false;
        }

        /// <summary>
        /// True only while helpers are enabled and the key's frame is inside the visibility window
        /// around currentFrame.
        /// </summary>
        private bool ShouldInstantiate(ARObject model, float frame) => HelpersActive && IsVisible(frame);
        
        /// <summary>
        /// For example, with currentFrame at 1000, keys at frames strictly between 900 and 1800 are
        /// visible.
        /// </summary>
        private bool IsVisible(float frame)
        {
            return frame + VisibilityFramesBehind > currentFrame && frame - VisibilityFramesAhead < currentFrame;
        }

        /// <summary>
        /// Creates the helper under go on the AR layer with its emission set to black. The Update
        /// method that calls this sets the real colour straight after. The added ARModelScript
        /// becomes model.Instance, and the outline is refreshed for it. Always returns true.
        /// </summary>
        private bool Instantiate(ARLightingModel model)
        {
            var instance = prefabLoader.GetModel(ARModelType.LightIntensity, go.transform);
            ARUtils.SetARModelLayer(instance, true);
            instance.GetComponentsInChildren<Renderer>().ForEach(x => x.material.SetColor("_EmissionColor", Color.black));
            model.Instance = instance.AddComponent<ARModelScript>();
            ObjectOutlineController.UpdateModel(model);
            return true;
        }
        
        /// <summary>
        /// Chooses the same prefab type as the mismatch check in Update(ARShadingModel). The two
        /// must stay in sync, or the helper would be destroyed and respawned on every frame.
        /// </summary>
        private bool Instantiate(ARShadingModel model)
        {
            var modelType = ARModelType.ShadeLightInternal;
            if (model.InShadow.HasValue)
            {
                modelType = model.InShadow.Value ? ARModelType.ShadeLightStart : ARModelType.ShadeLightEnd;
            }
            var instance = prefabLoader.GetModel(modelType, go.transform);
            ARUtils.SetARModelLayer(instance, true);
            instance.GetComponentsInChildren<Renderer>().ForEach(x => x.material.SetColor("_EmissionColor", Color.black));
            model.Instance = instance.AddComponent<ARModelScript>();
            ObjectOutlineController.UpdateModel(model);
            return true;
        }
        
        /// <summary>
        /// Expects the direction prefab to have a child at index 0. That child is kept as
        /// GroundPoint and moved in UpdateTransform.
        /// </summary>
        private bool Instantiate(ARLightDirectionModel model)
        {
            var instance = prefabLoader.GetModel(ARModelType.LightDirection, go.transform);
            ARUtils.SetARModelLayer(instance, true);
            model.Instance = instance.AddComponent<ARModelScript>();
            model.GroundPoint = instance.transform.GetChild(0);
            ObjectOutlineController.UpdateModel(model);
            return true;
        }

        /// <summary>
        /// Each sort builds a new list. OrderBy is stable, so keys with equal frames keep the
        /// dictionary's enumeration order.
        /// </summary>
        private void SortIntensityKeyPoints()
        {
            sortedLightingPoints = lightingKeyPoints.Values
                .OrderBy(k => k.Frame)
                .ToList();
        }
        
        private void SortShadingKeyPoints()
        {
            sortedShadingPoints = shadingKeyPoints.Values
                .OrderBy(k => k.Frame)
                .ToList();
        }
        
        private void SortDirectionKeyPoints()
        {
            sortedLightDirectionPoints = directionKeyPoints.Values
                .OrderBy(k => k.Frame)
                .ToList();
        }

        /// <summary>
        /// Exports the keys in frame order, without their Ids.
        /// </summary>
        public List<ARLightingKeyPointData> SerializeLighting()
        {
            return sortedLightingPoints.Select(Serialize).ToList();
        }
        
        public List<ARShadingKeyPointData> SerializeShading()
        {
            return sortedShadingPoints.Select(Serialize).ToList();
        }

        public List<ARVector2KeyPointData> SerializeLightDirections()
        {
            return sortedLightDirectionPoints.Select(Serialize).ToList();
        }

        private ARLightingKeyPointData Serialize(ARLightingModel model)
        {
            return new ARLightingKeyPointData
            {
                Frame = model.Frame,
                Intensity = model.Intensity,
                ShadowStrength = model.ShadowStrength,
                Temperature = model.Temperature,
                Ambient = model.Ambient,
            };
        }
        
        private ARShadingKeyPointData Serialize(ARShadingModel model)
        {
            return new ARShadingKeyPointData
            {
                Frame = model.Frame,
                Intensity = model.Intensity,
                ShadowStrength = model.ShadowStrength,
                Temperature = model.Temperature,
                Ambient = model.Ambient,
                InShadow = model.InShadow
            };
        }
        
        /// <summary>
        /// The Vector2 value carries Height first and then Azimuth.
        /// </summary>
        private ARVector2KeyPointData Serialize(ARLightDirectionModel model)
        {
            return new ARVector2KeyPointData
            {
                Frame = model.Frame,
                Value = new Vector2Data(model.Height, model.Azimuth),
            };
        }
    }
}
