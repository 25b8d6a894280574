/*
 * Keeps a registry of AR helper objects keyed by Guid and, on each Update call, pushes the current
 * frame and visibility into them, creates or destroys their scene instances according to
 * per-category visibility switches, places them along the route relative to a camera offset, and
 * toggles rider pedalling with playback. Positions come from the route's trajectory orientation
 * and main-rider position, with each helper's distance offset turned back into a video frame
 * through the video sync. Rider lateral placement is shared between refresh and transform through
 * GetRiderLaneOffset, driven either by handedness or by an override fraction that
 * ChangeRidersOffset adjusts. Init must run before Update for any helper whose refresh or
 * transform reads the route, video sync or lane-width function.
 */
using SydenorLib.AR;
using SydenorLib.Video;
using SydenorLib.Logging;

using Sydenor.Backend.AR.Object;
using Sydenor.TransformationTools;
using Sydenor.UI.Screens.Common.AR;
using Sydenor.Backend.AR.Route;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

namespace Sydenor.Backend.AR.Controller
{
    public class ARSceneHelpersControllerEditor
    {
        /// <summary>
        /// Categories the visibility switches work on; each has one predicate in helperSelectors
        /// and one flag in helperActiveStates, with Rider meaning the main rider helper and
        /// VisibilityRiders every non-main rider helper.
        /// </summary>
        public enum HelperType
        {
            EditBarrier,
            VisibilityDistanceBarrier,
            Rider,
            Split,
            VisibilityRiders
        }
        public GameObject GameObject => helpersGameObject;
        /// <summary>
        /// Chooses which lane edge the default rider offset uses and which end an offset override
        /// starts from.
        /// </summary>
        public bool LeftHanded { get; set; }
        /// <summary>
        /// Read only when a custom model is instantiated, so changing it does not touch instances
        /// that already exist.
        /// </summary>
        public bool ShowMaskModels { get; set; }

        /// <summary>
        /// Keyed by each helper's Id; Dictionary.Add in AddHelper throws if the same Id is added
        /// twice.
        /// </summary>
        private Dictionary<Guid, ARObject> helpers = new Dictionary<Guid, ARObject>();
        private GameObject helpersGameObject;
        private ARRoute route;
        private IVideoSync videoSync;
        private Func<float, (float left, float right)> laneWidthFunc;
        private ARModelPrefabLoader prefabLoader;

        /// <summary>
        /// Subtracted from every computed world position; cameraOffsetChanged is recomputed on each
        /// Update and forces a transform pass for all instantiated helpers when the offset moved.
        /// </summary>
        private Vector3 cameraOffset;
        private bool cameraOffsetChanged = false;

        /// <summary>
        /// Snapshot of the last Update arguments, read later by RefreshHelper, UpdatePlayback and
        /// ChangeRidersOffset.
        /// </summary>
        private float currentFrame;
        private float currentVisibility;
        private bool isPlaying;

        /// <summary>
        /// Negative means no override; otherwise a 0..1 blend between the left-lane and right-lane
        /// offsets used by GetRiderLaneOffset.
        /// </summary>
        private float xOffsetOverride = -1;

        /// <summary>
        /// Set by ChangeRidersOffset and cleared at the end of the next Update, so one full
        /// transform pass follows each offset change.
        /// </summary>
        private bool forceUpdateHelpers = false;

        /// <summary>
        /// ShouldInstantiate walks these and the first matching predicate decides; a helper that
        /// matches none of them is always instantiated.
        /// </summary>
        private readonly Dictionary<HelperType, Predicate<ARObject>> helperSelectors = new()
        {
            {HelperType.EditBarrier, (helper) => helper is AREditDistanceHelperModel},
            {HelperType.VisibilityDistanceBarrier, (helper) => helper is ARVisibilityBarrierHelperModel},
            {HelperType.Rider, (helper) => { if (helper is ARRiderHelperModel riderHelper && riderHelper.IsMainRider) return true; return false; } },
            {HelperType.Split, (helper) => helper is ARSplitModel},
            {HelperType.VisibilityRiders, (helper) => { if (helper is ARRiderHelperModel riderHelper && !riderHelper.IsMainRider) return true; return false; } }
        };

        /// <summary>
        /// Only the main rider is shown by default.
        /// </summary>
        private readonly Dictionary<HelperType, bool> helperActiveStates = new()
        {
            { HelperType.EditBarrier, false },
            { HelperType.VisibilityDistanceBarrier, false },
            { HelperType.Rider, true },
            { HelperType.Split, false },
            { HelperType.VisibilityRiders, false }
        };

        /// <summary>
        /// The given object becomes the parent of every helper instance created here.
        /// </summary>
        public ARSceneHelpersControllerEditor(GameObject helpersGameObject)
        {
            this.helpersGameObject = helpersGameObject;
        }

        public void Init(ARModelPrefabLoader prefabLoader, ARRoute route, IVideoSync videoSync, Func<float, (float left, float right)> laneWidthFunc)
        {
            this.route = route;
            this.videoSync = videoSync;
            this.laneWidthFunc = laneWidthFunc;

            this.prefabLoader = prefabLoader;
        }

        /// <summary>
        /// Copies the values first because RemoveHelper mutates the dictionary, which would break a
        /// direct enumeration.
        /// </summary>
        public void Clean()
        {
            foreach (var helper in helpers.Values.ToList())
            {
                RemoveHelper(helper.Id);
            }
        }

        /// <summary>
        /// Only registers the helper; its instance is created by the next Update if its category is
        /// active.
        /// </summary>
        public void AddHelper(ARObject helper)
        {
            helpers.Add(helper.Id, helper);
        }

        public ARObject GetHelper(Guid id)
        {
            helpers.TryGetValue(id, out var helper);
            return helper;
        }

        /// <summary>
        /// Returns the live collection, so adding or removing helpers while enumerating it throws.
        /// </summary>
        public IEnumerable<ARObject> GetHelpers()
        {
            return helpers.Values;
        }

        /// <summary>
        /// Destroys the scene instance as well; returns false for an unknown Id without side
        /// effects.
        /// </summary>
        public bool RemoveHelper(Guid id)
        {
            if (!helpers.Remove(id, out var helper)) return false;
            helper.DestroyInstance();
            return true;
        }

        /// <summary>
        /// Runs before instantiation and transform so both see the current frame. For a rider, the
        /// current frame's distance plus DistanceOffset is converted back to a frame to read the
        /// lane width at the rider's own spot, and the rider is hidden when its offset exceeds the
        /// visibility distance, e.g. offset 60 with visibility 50 gives inactive.
        /// </summary>
        private void RefreshHelper(ARObject helper)
        {
            switch (helper)
            {
                case ARVisibilityBarrierHelperModel visHelper:
                    visHelper.Frame = currentFrame;
                    visHelper.DistanceOffset = currentVisibility;
                    break;
                case AREditDistanceHelperModel editHelper:
                    editHelper.Frame = currentFrame;
                    break;
                case ARRiderHelperModel riderHelper:
                    riderHelper.Frame = currentFrame;
                    float distance = videoSync.GetDistanceForVideoFrame(riderHelper.Frame) + riderHelper.DistanceOffset;
                    float frame = videoSync.GetVideoFrameAtDistance(distance);
                    riderHelper.XOffset = GetRiderLaneOffset(frame);
                    riderHelper.SetActive(riderHelper.DistanceOffset <= currentVisibility);
                    break;
            }
        }

        /// <summary>
        /// Takes effect on the next Update, which creates or destroys instances of the matching
        /// helpers.
        /// </summary>
        public void SetHelperVisibility(HelperType type, bool active)
        {
            helperActiveStates[type] = active;
        }

        public bool GetHelperVisibility(HelperType type)
        {
            return helperActiveStates[type];
        }

        /// <summary>
        /// Helpers without an instance keep the flag, since UpdateTransform returns before clearing
        /// it, so they are placed once they get one.
        /// </summary>
        public void ForceUpdateHelpers()
        {
            foreach (var helper in helpers.Values)
            {
                helper.NeedsUpdateTransform = true;
            }
        }

        /// <summary>
        /// Returns riders to the handedness default; unlike ChangeRidersOffset it does not raise
        /// forceUpdateHelpers.
        /// </summary>
        public void ResetRidersOffset()
        {
            xOffsetOverride = -1;
        }

        public void Update(Vector3 cameraOffset, float currentFrame, float currentVisibility, bool isPlaying)
        {
            // Compared before overwriting; on the first call the stored offset is the default zero
            // vector.
            this.cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;
            this.currentFrame = currentFrame;
            this.currentVisibility = currentVisibility;
            this.isPlaying = isPlaying;

            foreach (var helper in helpers.Values)
            {
                Update(helper);
            }

            forceUpdateHelpers = false;
        }

        /// <summary>
        /// Order is refresh, create or destroy, transform, then playback state.
        /// </summary>
        private void Update(ARObject helper)
        {
            RefreshHelper(helper);

            bool instantiated = false;
            bool shouldBeInstantiated = ShouldInstantiate(helper);

            if (!helper.Instance && shouldBeInstantiated)
            {
                instantiated = TryInstantiate(helper);
            }
            else if (helper.Instance && !shouldBeInstantiated)
            {
                helper.DestroyInstance();
            }

            // A freshly created instance has no placement yet, so it always gets a transform pass.
            if ((instantiated || cameraOffsetChanged || helper.NeedsUpdateTransform || forceUpdateHelpers))
            {
                UpdateTransform(helper);
            }

            UpdatePlayback(helper);
        }

        private void UpdateTransform(ARObject helper)
        {
            if (!helper.Instance)
            {
                return;
            }

            switch (helper)
            {
                // Custom models sit relative to the camera path at their frame, with the position
                // offset rotated into the trajectory's frame.
                case ARModelEditor model:
                {
                    Quaternion orientation = route.GetTrajectoryOrientation(model.Frame);
                    Vector3 cameraPos = route.GetCameraPosition(model.Frame);
                    Vector3 offset = orientation * model.PositionOffset;
                    model.SetPosition(cameraPos + offset - cameraOffset);
                    model.SetRotation(orientation * model.RotationOffset);
                    model.SetLocalScale(model.Scale);
                    model.NeedsUpdateTransform = false;
                }
                    break;
                case ARVisibilityBarrierHelperModel visHelper:
                    {
                        // Places the barrier on the main rider path DistanceOffset beyond the
                        // helper's frame, using that distance's own frame for position and
                        // orientation.
                        float dist = videoSync.GetDistanceForVideoFrame(visHelper.Frame) + visHelper.DistanceOffset;
                        float frame = videoSync.GetVideoFrameAtDistance(dist);
                        Quaternion orientation2 = route.GetTrajectoryOrientation(frame);
                        Vector3 mainRiderPos = route.GetMainRiderPosition(frame);
                        visHelper.SetPosition(mainRiderPos - cameraOffset);
                        visHelper.SetRotation(orientation2);
                        visHelper.NeedsUpdateTransform = false;
                        break;
                    }
                case AREditDistanceHelperModel editHelper:
                    {
                        float dist = videoSync.GetDistanceForVideoFrame(editHelper.Frame) + editHelper.DistanceOffset;
                        float frame = videoSync.GetVideoFrameAtDistance(dist);
                        Quaternion orientation2 = route.GetTrajectoryOrientation(frame);
                        Vector3 mainRiderPos = route.GetMainRiderPosition(frame);
                        editHelper.SetPosition(mainRiderPos - cameraOffset);
                        editHelper.SetRotation(orientation2);
                        editHelper.NeedsUpdateTransform = false;
                        break;
                    }
                case ARRiderHelperModel riderHelper:
                    {
                        // Same distance-to-frame shift as the barriers, then lateral lane offset
                        // and slope-dependent vertical correction.
                        float dist = videoSync.GetDistanceForVideoFrame(riderHelper.Frame) + riderHelper.DistanceOffset;
                        float frame = videoSync.GetVideoFrameAtDistance(dist);
                        Quaternion orientation1 = route.GetTrajectoryOrientation(frame);
                        Vector3 mainRiderPos = route.GetMainRiderPosition(frame);

                        float xOffset = GetRiderLaneOffset(frame);
                        var trackSides = laneWidthFunc.Invoke(frame);

                        // Calculate the distance ahead along the track to derive local forward
                        float aheadDist = videoSync.GetDistanceForVideoFrame(riderHelper.Frame + 1) + riderHelper.DistanceOffset;
                        float aheadXOffset = GetRiderLaneOffset(frame + 1);

                        // Compute yaw by measuring offset change over forward (Z) change
                        float deltaZ = aheadDist - dist;
                        float deltaX = aheadXOffset - xOffset;
                        // Same value as Mathf.Rad2Deg.
                        const float rad2deg = 57.29578f;
                        float yawDeg = Mathf.Atan2(deltaX, deltaZ) * rad2deg;

                        // Build pure yaw rotation around vertical
                        Quaternion yawLocal = Quaternion.Euler(0f, yawDeg, 0f);

                        Quaternion finalRotation = orientation1 * yawLocal;

                        // Calculate vertical offset separately (y-axis only)
                        (float yOffset, Quaternion rotation) = RouteTransformerManager.VerticalOffsetAndRotationOnTrajectory(frame, mainRiderPos, orientation1, finalRotation, trackSides, xOffset);
                        // The correction is applied after yaw, in the already-yawed local frame.
                        finalRotation *= rotation;

                        // Lateral and vertical offsets are in trajectory-local axes, so they are
                        // rotated by the trajectory orientation before adding.
                        Vector3 offset = orientation1 * new Vector3(xOffset, yOffset, 0f);
                        riderHelper.SetPosition(mainRiderPos + offset - cameraOffset);
                        riderHelper.SetRotation(finalRotation);
                        riderHelper.NeedsUpdateTransform = false;
                        break;
                    }
                case ARSplitModel splitHelper:
                {
                    Quaternion orientation = route.GetTrajectoryOrientation(splitHelper.Frame);
                    Vector3 riderPos = route.GetMainRiderPosition(splitHelper.Frame);
                    Vector3 offset = orientation * splitHelper.PositionOffset;
                    splitHelper.SetPosition(riderPos + offset - cameraOffset);
                    splitHelper.SetRotation(orientation);
                    splitHelper.NeedsUpdateTransform = false;
                }
                break;
                case ARPlaySoundHelper soundHelper:
                {
                    Quaternion orientation = route.GetTrajectoryOrientation(soundHelper.Frame);
                    Vector3 riderPos = route.GetMainRiderPosition(soundHelper.Frame);
                    soundHelper.SetPosition(riderPos - cameraOffset);
                    soundHelper.SetRotation(orientation);
                    soundHelper.NeedsUpdateTransform = false;
                }
                break;
                case ARSegmentModel segmentHelper:
                    {
                        Quaternion orientation = route.GetTrajectoryOrientation(segmentHelper.Frame);
                        Vector3 riderPos = route.GetMainRiderPosition(segmentHelper.Frame);
                        float leftOffset = route.GetLeftSideOffset(segmentHelper.Frame);
                        float rightOffset = route.GetRightSideOffset(segmentHelper.Frame);

                        Vector3 offset = orientation * segmentHelper.PositionOffset;
                        segmentHelper.SetPosition(riderPos + offset - cameraOffset);
                        segmentHelper.SetRotation(orientation * segmentHelper.RotationOffset);
                        segmentHelper.NeedsUpdateTransform = false;

                        // Scale follows the combined side widths, e.g. left 2 and right 3 give dx
                        // 5 and scale (5, 5, 12.5).
                        float dx = leftOffset + rightOffset;

                        Vector3 scale = new Vector3(1.0f, 1.0f, 2.5f) * dx;
                        segmentHelper.SetLocalScale(scale);
                        break;
                    }
            }
        }

        private void UpdatePlayback(ARObject helper)
        {
            if (helper is ARRiderHelperModel riderHelper)
            {
                riderHelper.SetPedalling(isPlaying);
            }
        }

        /// <summary>
        /// Returns the active flag of the first matching category, true when none match.
        /// </summary>
        private bool ShouldInstantiate(ARObject helper)
        {
            foreach (var pair in helperSelectors)
            {
                if (pair.Value(helper))
                {
                    return helperActiveStates[pair.Key];
                }
            }
            return true;
        }

        /// <summary>
        /// Returns whether an instance now exists; unknown types return false and stay
        /// uninstantiated, and an ARModelEditor whose path is null or whose load fails is retried
        /// on every Update.
        /// </summary>
        private bool TryInstantiate(ARObject helper)
        {
            switch (helper)
            {
                case ARModelEditor model:
                {
                    if (model.FilePath == null)
                        return false;

                    var prefab = ARCustomModelLoader.GetOrLoadModel(model.FilePath, out _, false);

                    if (prefab == null)
                        return false;

                    // Custom models are cloned under the helpers parent, while the other types
                    // receive their object from prefabLoader with that parent passed in.
                    model.Instance = InstantiateModel(prefab);
                    DepthModelHelper.InitDepthMaskObjects(model, ShowMaskModels);
                    ObjectOutlineController.UpdateModel(model);
                }
                return model.Instance != null;
                case ARVisibilityBarrierHelperModel visHelper:
                {
                    var prefab = prefabLoader.GetModel(ARModelType.VisibilityHelper, helpersGameObject.transform);
                    ARUtils.SetARModelLayer(prefab, true);
                    visHelper.Instance = prefab.AddComponent<ARModelScript>();
                }
                return true;
                case AREditDistanceHelperModel editHelper:
                {
                    var prefab = prefabLoader.GetModel(ARModelType.EditDistanceHelper, helpersGameObject.transform);
                    ARUtils.SetARModelLayer(prefab, true);
                    editHelper.Instance = prefab.AddComponent<ARModelScript>();
                }
                return true;
                case ARRiderHelperModel riderHelper:
                {
                    var prefab = prefabLoader.GetModel(ARModelType.RiderPrefab, helpersGameObject.transform);
                    ARUtils.SetARModelLayer(prefab, true);
                    riderHelper.Instance = prefab.AddComponent<ARRiderHelperModelScript>();
                    if (riderHelper.AttachCollider)
                    {
                        var capsuleCollider = prefab.AddComponent<CapsuleCollider>();

                        // Optional configuration: match typical rider hitbox
                        capsuleCollider.radius = 0.5f;
                        capsuleCollider.height = 1.7f;
                        // Centering at half the height puts the bottom of the capsule at the
                        // object's origin.
                        capsuleCollider.center = Vector3.up * capsuleCollider.height / 2;
                    }
                }
                return true;
                case ARSplitModel splitHelper:
                {
                    var prefab = prefabLoader.GetModel(splitHelper.PrefabType, helpersGameObject.transform);
                    ARUtils.SetARModelLayer(prefab, true);
                    splitHelper.Instance = prefab.AddComponent<ARObjectScript>();
                }
                return true;
                case ARPlaySoundHelper soundTriggerHelper:
                {
                    var prefab = prefabLoader.GetModel(ARModelType.SoundTriggerHelper, helpersGameObject.transform);
                    ARUtils.SetARModelLayer(prefab, true);
                    soundTriggerHelper.Instance = prefab.AddComponent<ARObjectScript>();
                }
                return true;
                case ARSegmentModel segmentHelper:
                {
                    var prefab = prefabLoader.GetModel(segmentHelper.PrefabType, helpersGameObject.transform);
                    ARUtils.SetARModelLayer(prefab, true);
                    segmentHelper.Instance = prefab.AddComponent<ARObjectScript>();
                }
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Sets the layer on the clone and attaches the script that the helper keeps as its
        /// Instance.
        /// </summary>
        private ARModelScript InstantiateModel(GameObject prefab)
        {
            var instance = GameObject.Instantiate(prefab, helpersGameObject.transform);
            ARUtils.SetARModelLayer(instance, true);
            return instance.AddComponent<ARModelScript>();
        }

        /// <summary>
        /// Converts a move in meters into a change of the 0..1 lane fraction; e.g. sides (0, 3)
        /// give leftLane 0.5 and rightLane 2.5, diff 2, so 0.5 meters moves the fraction by 0.25,
        /// clamped to the lane range.
        /// </summary>
        public void ChangeRidersOffset(float meters)
        {
            // Only update the override, let the main update loop handle the computation
            if (xOffsetOverride < 0)
            {
                // Starts from the handedness end, 0 for the left lane and 1 for the right,
                // matching the default in GetRiderLaneOffset.
                xOffsetOverride = LeftHanded ? 0 : 1;
            }

            // Lane widths are sampled at the current frame only, while GetRiderLaneOffset
            // reapplies the stored fraction at each rider's own frame.
            var trackSides = laneWidthFunc.Invoke(currentFrame);

            float leftLane = 0.5f - trackSides.left;
            float rightLane = trackSides.right - 0.5f;

            float diff = Mathf.Abs(leftLane - rightLane);
            // With equal lane offsets there is no width to divide by, so the fraction snaps back
            // to the handedness end.
            if (diff == 0)
            {
                xOffsetOverride = LeftHanded ? 0 : 1;
            }
            else
            {
                xOffsetOverride = Mathf.Clamp01(xOffsetOverride + (meters / diff));
            }

            forceUpdateHelpers = true;
        }

        /// <summary>
        /// With sides (0, 3) the left and right lane offsets are 0.5 and 2.5; with no override this
        /// returns one of them by handedness, otherwise a fraction of 0.25 gives 1.0.
        /// </summary>
        private float GetRiderLaneOffset(float frame)
        {
            var trackSides = laneWidthFunc.Invoke(frame);
            if (xOffsetOverride < 0)
            {
                return LeftHanded ? 0.5f - trackSides.left : trackSides.right - 0.5f;
            }

            float leftLane = 0.5f - trackSides.left;
            float rightLane = trackSides.right - 0.5f;

            return Mathf.Lerp(leftLane, rightLane, xOffsetOverride);
        }
    }
}
