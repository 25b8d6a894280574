/*
 * Keeps a set of visibility key points, each a frame with a visibility value, and answers the
 * visibility at any frame by linear interpolation between neighbouring points. A dictionary keyed
 * by Guid holds the points for lookup by id. A list sorted by frame is rebuilt after each add,
 * modify and remove, so interpolation and serialization see the points in frame order. Init must
 * run before Update, because Update reads the video sync, route and prefab loader that Init
 * stores. Each Update creates or destroys a helper instance for each point, depending on a frame
 * window around the current frame, and repositions it when needed. A separate temporary point can
 * be previewed without joining the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Serialization;
using Sydenor.TransformationTools;
using SydenorLib.AR;
using SydenorLib.Utils;
using SydenorLib.Video;
using TMPro;

namespace Sydenor.Backend.AR.Controller
{
    public class ARSceneVisibilityControllerEditor
    {
        /// <summary>
        /// A point's helper exists while the current frame is less than 800 frames before the point
        /// and less than 100 frames past it. For a point at frame 1000, that is the open range 200
        /// to 1100.
        /// </summary>
        private const int VisibilityFramesAhead = 800;
        private const int VisibilityFramesBehind = 100;

        /// <summary>
        /// The dictionary is the source of truth. sortedKeyPoints is a snapshot derived from it by
        /// SortKeyPoints and must be rebuilt after every change.
        /// </summary>
        private readonly Dictionary<Guid, ARVisibilityModel> keyPoints = new();
        private List<ARVisibilityModel> sortedKeyPoints = new();

        /// <summary>
        /// Starts at 200, the same value GetVisibilityValue returns when there are no points, and
        /// keeps it until the first Update.
        /// </summary>
        public float CurrentVisibility { get; private set; } = 200f;
        public bool HelpersActive { get; set; } = true;

        private ARModelPrefabLoader prefabLoader;
        private ARVisibilityModel tempVisibilityPoint;

        private GameObject go;
        private ARRoute route;
        private IVideoSync videoSync;
        /// <summary>
        /// Recomputed at the start of each full Update so that every point repositions once when
        /// the offset moves.
        /// </summary>
        private bool cameraOffsetChanged;
        private Vector3 cameraOffset;
        /// <summary>
        /// Frame of the last full Update, reused by the TempVisibilityPoint setter, which has no
        /// frame of its own. It is 0 until Update first runs.
        /// </summary>
        private float lastFrame;

        public ARSceneVisibilityControllerEditor(GameObject go)
        {
            this.go = go;
        }

        public void Init(ARRoute route, IVideoSync videoSync, ARModelPrefabLoader prefabLoader)
        {
            this.route = route;
            this.videoSync = videoSync;
            this.prefabLoader = prefabLoader;
        }

        public GameObject GameObject => go;

        /// <summary>
        /// Add a visibility point.
        /// </summary>
        public void AddKeyPoint(ARVisibilityModel keyPoint)
        {
            // The indexer assignment means an existing point with the same Id is replaced rather
            // than rejected.
            keyPoints[keyPoint.Id] = keyPoint;
            SortKeyPoints();
        }

        /// <summary>
        /// Modify a visibility point.
        /// </summary>
        public ARVisibilityModel ModifyKeyPoint(Guid id, ARVisibilityModel newPointData)
        {
            // Throws KeyNotFoundException for an unknown id. Stamping the id onto the new data
            // keeps the stored point's Id unchanged through Restore. The stored object stays in
            // the dictionary and is returned, and the list is re-sorted because the frame may have
            // changed.
            ARVisibilityModel keyPoint = keyPoints[id];
            newPointData.Id = id;
            keyPoint.Restore(newPointData);
            SortKeyPoints();
            return keyPoint;
        }

        /// <summary>
        /// Retrieve a visibility point.
        /// </summary>
        public ARVisibilityModel GetKeyPoint(Guid id)
        {
            return keyPoints[id];
        }

        /// <summary>
        /// Returns all retrieve points.
        /// </summary>
        public IReadOnlyCollection<ARVisibilityModel> GetKeyPoints()
        {
            // Returns the sorted list itself. Every change replaces the list instead of mutating
            // it, so a reference held by a caller stops reflecting later changes.
            return sortedKeyPoints;
        }

        /// <summary>
        /// Remove a visibility point.
        /// </summary>
        public bool RemoveKeyPoint(Guid id)
        {
            // An unknown id returns false and changes nothing. A removed point's instance is
            // destroyed before the list is re-sorted.
            bool ret = keyPoints.Remove(id, out ARVisibilityModel keyPoint);
            if (ret)
            {
                keyPoint.DestroyInstance();
                SortKeyPoints();
            }

            return ret;
        }

        /// <summary>
        /// Outside the range of points the value is clamped: frames at or before the first point
        /// take its value, and frames at or past the last point take the last value. Example:
        /// points (100, 50) and (300, 150) at frame 200 give ratio 0.5 and a result of 100.
        /// </summary>
        public float GetVisibilityValue(float frame)
        {
            if (keyPoints.Count == 0)
            {
                return 200f;
            }

            if (frame <= sortedKeyPoints[0].Frame)
            {
                return sortedKeyPoints[0].Visibility;
            }

            for (int i = 1; i < sortedKeyPoints.Count; i++)
            {
                // With a strict comparison, a frame equal to a point's frame falls to the next
                // segment, where the ratio is 0. The chosen segment always has first.Frame <=
                // frame < second.Frame, so two points on the same frame never yield a zero
                // denominator.
                if (frame < sortedKeyPoints[i].Frame)
                {
                    ARVisibilityModel first = sortedKeyPoints[i - 1];
                    ARVisibilityModel second = sortedKeyPoints[i];
                    float ratio = (frame - first.Frame) / (second.Frame - first.Frame);

                    return Mathf.Lerp(first.Visibility, second.Visibility, ratio);
                }
            }

            return sortedKeyPoints.Last().Visibility;
        }

        /// <summary>
        /// Updates local position, rotation and scale of all instances to match the current route configuration
        /// </summary>
        public void Update(Vector3 cameraOffset, float currentFrame)
        {
            // The offsets are compared before the field is overwritten. The resulting flag applies
            // to every point updated in this tick.
            cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;
            
            // Visibility is read 8 route-distance units ahead: the current frame is turned into a
            // distance, 8 is added, and the sum is turned back into a frame before interpolating.
            CurrentVisibility = GetVisibilityValue(videoSync.GetVideoFrameAtDistance(videoSync.GetDistanceForVideoFrame(currentFrame) + 8f));
            
            lastFrame = currentFrame;
            // Only points in the dictionary are visited. The temporary preview point is not among
            // them and updates only through its setter.
            foreach (var visibilityPoint in keyPoints.Values) {
                Update(visibilityPoint, currentFrame);
            }
        }

        /// <summary>
        /// For one point, creates or destroys its instance according to the frame window, refreshes
        /// its label, and then repositions it if anything requires it.
        /// </summary>
        public void Update(ARVisibilityModel model, float currentFrame)
        {
            bool transformDirty = false;
            
            bool shouldInstantiate = ShouldInstantiate(model, currentFrame);
            
            if (model.Instance == null && shouldInstantiate)
            {
                transformDirty = Instantiate(model);
            } 
            else if (model.Instance != null && !shouldInstantiate)
            {
                model.DestroyInstance();
            }
            
            if (model.Instance != null) {
                // The label is rewritten on every update, so an edited value shows without
                // recreating the instance.
                model.Instance.GetComponentsInChildren<TextMeshPro>().ForEach(x => x.text = model.Visibility.ToString("0"));
            }

            // The transform is recomputed only for a new instance, a changed camera offset, or a
            // point flagged by the model itself.
            if (transformDirty || cameraOffsetChanged || model.NeedsUpdateTransform)
            {
                UpdateTransform(model);
            }
        }

        private void UpdateTransform(ARVisibilityModel model)
        {
            if (model.Instance == null)
            {
                return;
            }
            // The value from GetCorrectFrame serves as the route position for both the orientation
            // and the camera position lookups.
            float distance = model.GetCorrectFrame();
            Quaternion heightProfileRotation = route.GetTrajectoryOrientation(distance);
            Vector3 inworldLocation = route.GetCameraPosition(distance);
                
            // The helper is placed relative to the camera offset and lowered by the route's camera
            // height. Its rotation follows the trajectory, and its scale is reset to one.
            model.SetPosition(inworldLocation - cameraOffset - route.CameraHeight * Vector3.up);
            model.SetRotation(heightProfileRotation);
            model.SetLocalScale(Vector3.one);
                
            model.NeedsUpdateTransform = false;
        }

        private bool ShouldInstantiate(ARVisibilityModel model, float currentFrame)
        {
            // Switching HelpersActive off makes the next Update destroy every existing helper
            // instance.
            if (!HelpersActive) return false;
            return IsVisible(model.Frame, currentFrame);
        }
        
        private bool IsVisible(float frame, float currentFrame)
        {
            return frame + VisibilityFramesBehind > currentFrame && frame - VisibilityFramesAhead < currentFrame;
        }
        
        private bool Instantiate(ARVisibilityModel model)
        {
            // Builds the helper from the VisibilityValueHelper prefab under this controller's
            // object, puts it on the AR model layer and sets its label. It returns true so the
            // caller positions it in the same update.
            GameObject container = prefabLoader.GetModel(ARModelType.VisibilityValueHelper, go.transform);
            container.SetARModelLayer();
            container.GetComponentsInChildren<TextMeshPro>().ForEach(x => x.text = model.Visibility.ToString("0"));
            
            model.Instance = container.AddComponent<ARModelScript>();
            ObjectOutlineController.UpdateModel(model);
            return true;
        }
        
        private void SortKeyPoints() {
            // OrderBy is a stable sort, so points on equal frames keep the dictionary's
            // enumeration order.
            sortedKeyPoints = keyPoints.Values.OrderBy(k => k.Frame).ToList();
        }

        /// <summary>
        /// Temporary visibility point to preview visibility value at current frame.
        /// </summary>
        public ARVisibilityModel TempVisibilityPoint
        {
            get => tempVisibilityPoint;
            // Handles four cases. Null to null does nothing. Clearing destroys any instance. A
            // first assignment stores the value, updates it and disables its colliders so physics
            // hits ignore the preview. Later assignments restore into the stored object and update
            // it.
            set
            {
                if (tempVisibilityPoint == null && value == null)
                {
                    return;
                }

                if (tempVisibilityPoint != null && value == null)
                {
                    if (tempVisibilityPoint.Instance != null)
                    {
                        tempVisibilityPoint.DestroyInstance();
                    }
                        
                    tempVisibilityPoint = null;
                }
                else
                {
                    if (tempVisibilityPoint == null && value != null)
                    {
                        tempVisibilityPoint = value;
                        // Uses the frame of the last full Update, so the preview obeys the same
                        // visibility window as the real points.
                        Update(tempVisibilityPoint, lastFrame);
                        
                        if (tempVisibilityPoint.Instance != null)
                        {
                            tempVisibilityPoint.Instance.GetComponentsInChildren<Collider>().ForEach(x => x.enabled = false);
                        }
                    }
                    else
                    {
                        tempVisibilityPoint.Restore(value);
                        Update(tempVisibilityPoint, lastFrame);
                    }
                }
            }
        }
        
        /// <summary>
        /// Emits points in frame order as frame/value pairs. The temporary point is never included.
        /// </summary>
        public List<ARFloatKeyPointData> Serialize()
        {
            return sortedKeyPoints.Select(Serialize).ToList();
        }
        
        private ARFloatKeyPointData Serialize(ARVisibilityModel model)
        {
            return new ARFloatKeyPointData()
            {
                Frame = model.Frame,
                Value = model.Visibility
            };
        }
    }
}
