/*
 * Keeps split key points keyed by Guid, plus a list of them sorted by frame that is rebuilt after
 * every add, modify or remove. Each Update call creates or destroys every point's scene instance
 * according to HelpersActive, then moves it along the route relative to the camera offset and
 * rewrites its subtitle text. Init must run before the first Update, because instantiation and
 * positioning read the prefab loader and route it stores. SerializeSplits reads the sorted list,
 * so its output is ordered by frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Serialization;
using SydenorLib.AR;
using SydenorLib.Video;
using TMPro;
using UnityEngine;

namespace Sydenor.Backend.AR.Controller
{
    public class ARSceneSplitsControllerEditor
    {
        public bool HelpersActive { get; set; } = true;
        private GameObject go;
        private bool showSplits;
        private ARRoute route;
        private IVideoSync videoSync;
        private Vector3 cameraOffset;
        private bool cameraOffsetChanged;
        
        /// <summary>
        /// The dictionary is the source of truth; sortedSplitPoints is replaced with a new list on
        /// each sort, so a collection returned earlier by GetSplitKeyPoints keeps its old contents.
        /// </summary>
        private readonly Dictionary<Guid, ARSplitModel> splitKeyPoints = new Dictionary<Guid, ARSplitModel>();
        private List<ARSplitModel> sortedSplitPoints = new List<ARSplitModel>();
        private ARModelPrefabLoader prefabLoader;

        public ARSceneSplitsControllerEditor(GameObject go)
        {
            this.go = go;
        }

        public GameObject GameObject => go;
        
        public void Init(ARModelPrefabLoader prefabLoader, ARRoute route, IVideoSync videoSync)
        {
            this.route = route;
            this.videoSync = videoSync;
            this.prefabLoader = prefabLoader;
        }

        public void Clean()
        {
            // The values are copied first because RemoveKeyPoint removes entries from the
            // dictionary, and changing a Dictionary while enumerating it throws.
            foreach (var keyPoint in splitKeyPoints.Values.ToList()) //we copy it by the way
            {
                RemoveKeyPoint(keyPoint.Id);
            }
        }
        
        public void AddSplitKeyPoint(ARSplitModel keyPoint)
        {
            // Assigning through the indexer replaces an entry with the same Id instead of
            // throwing; the replaced model's instance is not destroyed here.
            splitKeyPoints[keyPoint.Id] = keyPoint;
            SortSplitKeyPoints();
        }
        
        public ARSplitModel ModifySplitKeyPoint(Guid id, ARSplitModel newPointData)
        {
            // Throws KeyNotFoundException for an unknown id. The stored object is kept and
            // returned; newPointData is first given the stored id and then passed to its Restore,
            // so references to the stored model stay in use.
            var oldPointData = splitKeyPoints[id];
            newPointData.Id = id;
            oldPointData.Restore(newPointData);

            SortSplitKeyPoints();
            return oldPointData;
        }
        
        public ARSplitModel GetSplitKeyPoint(Guid id)
        {
            return splitKeyPoints[id];
        }
        
        public IReadOnlyCollection<ARSplitModel> GetSplitKeyPoints()
        {
            return sortedSplitPoints;
        }
        
        public bool RemoveKeyPoint(Guid id)
        {
            // The out parameter hands back the removed model so its scene instance can be
            // destroyed before the list is re-sorted.
            if (splitKeyPoints.Remove(id, out var point))
            {
                point.DestroyInstance();
                SortSplitKeyPoints();
                return true;
            }

            return false;
        }
        
        public void Update(Vector3 cameraOffset, float currentFrame)
        {
            // The change flag is computed once per call and read by Update(model) for every point,
            // so any camera shift repositions all instances in the same frame.
            cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;
            
            foreach (var splitPoint in splitKeyPoints.Values)
            {
                Update(splitPoint);
            }
        }
        
        /// <summary>
        /// Creates the instance when it is missing and wanted, and destroys it when it exists but
        /// is not wanted. The transform is recomputed only after a fresh instantiation, a camera
        /// offset change, or when the model sets NeedsUpdateTransform.
        /// </summary>
        public void Update(ARSplitModel model)
        {
            var instantiated = false;
            var needsInstance = ShouldInstantiate(model);
            if (model.Instance == null && needsInstance)
            {
                instantiated = Instantiate(model);
            }
            else if(model.Instance != null && !needsInstance)
            {
                model.DestroyInstance();
            }

            if (instantiated || cameraOffsetChanged || model.NeedsUpdateTransform)
            {
                UpdateTransform(model);
            }
            
            UpdateName(model);
        }
        
        private void UpdateTransform(ARSplitModel model)
        {
            if (model.Instance == null)
            {
                return;
            }
            // Example: identity rotation, rider position (100,0,50), PositionOffset (1,0,0) and
            // camera offset (100,0,50) give the camera-relative position (1,0,0).
            var rot = route.GetTrajectoryOrientation(model.Frame);
            var routePos = route.GetMainRiderPosition(model.Frame);
            var offset = rot * model.PositionOffset;
            
                    
            model.SetPosition(routePos + offset - cameraOffset);
            model.SetRotation(rot);
            model.SetLocalScale(Vector3.one);
            
            model.NeedsUpdateTransform = false;
        }
        
        private void UpdateName(ARSplitModel model)
        {
            if (model.Instance == null)
            {
                return;
            }

            // The prefab must have a direct child named "Subtitle" with a TextMeshPro component;
            // the text is rewritten on every Update call.
            var splitKeyPointScript = model.Instance.transform.Find("Subtitle").GetComponent<TextMeshPro>();
            splitKeyPointScript.text = model.Text;
        }

        private bool ShouldInstantiate(ARSplitModel model)
        {
            // The result depends only on HelpersActive, so turning helpers off removes every
            // instance on the next Update.
            return HelpersActive;
        }

        private bool Instantiate(ARSplitModel model)
        {
            // The prefab is parented under the controller's GameObject; because true is returned,
            // Update(model) positions the new instance at once.
            var splitPoint = prefabLoader.GetModel(model.PrefabType, go.transform);
            ARUtils.SetARModelLayer(splitPoint, true);
            
            model.Instance = splitPoint.AddComponent<ARModelScript>();
            return true;
        }
        
        private void SortSplitKeyPoints()
        {
            // OrderBy is a stable sort, so points with the same Frame keep the dictionary's
            // enumeration order.
            sortedSplitPoints = splitKeyPoints.Values.OrderBy(k => k.Frame).ToList();
        }
        
        public List<ARStringKeyPointData> SerializeSplits()
        {
            // Only Frame and Text are written, in frame order; PositionOffset and PrefabType are
            // not part of the output.
            return sortedSplitPoints.Select(Serialize).ToList();
        }
        
        private ARStringKeyPointData Serialize(ARSplitModel model)
        {
            return new ARStringKeyPointData()
            {
                Frame = model.Frame,
                Value = model.Text,
            };
        }
    }
}
