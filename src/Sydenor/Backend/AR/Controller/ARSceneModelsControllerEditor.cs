/*
 * Keeps the editor's AR models in a dictionary keyed by Id and, on each public Update, decides for
 * every model whether an instance should exist, samples its animation keys, works out its
 * visibility, places it along the route and fires one-time sounds. The public Update has to run
 * before the per-model pass, because it stores the previous and current frame, whether the camera
 * offset changed, and the wall-clock delta that the private Update and CheckPlaySound read.
 * UpdateTransform turns a model's route frame and offsets into a world transform. UpdateOffsets
 * does the reverse from the instance's current transform, and AlignsToReferenceObject relies on
 * this after it moves instances directly. Serialize and GetBackupAssets turn the collection into
 * saved key-point data and into distinct asset records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Serialization;
using Sydenor.TransformationTools;
using Sydenor.UI.Screens.Common.AR;
using SydenorLib.AR;
using SydenorLib.Logging;
using SydenorLib.Utils;
using Scripts.Utils;
using Unity.VisualScripting;
using UnityEngine;
using Utils;

namespace Sydenor.Backend.AR.Controller
{
    public class ARSceneModelsControllerEditor
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// ShouldInstantiate reads ModelsActive and SoundsActive. Setting one of them to false
        /// destroys the matching instances on the next update, and setting it back to true creates
        /// them again.
        /// </summary>
        public bool ModelsActive { get; set; } = true;
        public bool SoundsActive { get; set; } = true;

        // If false, then the camera distance will not be held even if a model is flagged to hold the distance
        public static bool AllowHoldCameraDistance { get; set; } = false;


        /// <summary>
        /// Upper bound for the speed computed in CheckPlaySound; if the sound frame is passed
        /// faster than this, the sound is not played.
        /// </summary>
        private const float MaxTriggerSpeed = 40f; // km/h
        /// <summary>
        /// While visibility override is on, models up to this many frames ahead of the current
        /// scene frame stay visible, in place of the normal visibility end.
        /// </summary>
        private const float OverrideVisibilityFramesVision = 2000f;
        /// <summary>
        /// Subtracted from a model frame before it is compared with a visibility end, so a frame
        /// that lies a tiny float error past the limit still counts as inside.
        /// </summary>
        private const float Epsilon = 0.001f;
        private readonly GameObject modelsGameObject;
        private readonly Dictionary<Guid, ARModelEditor> models = new Dictionary<Guid, ARModelEditor>();

        /// <summary>
        /// Shaders that AddCrossHatch and RemoveCrossHatch swap between; they are looked up by name
        /// when the controller is constructed.
        /// </summary>
        private Shader crosshatchedShader = Shader.Find("Custom/Crosshatched");
        private Shader standardShader = Shader.Find("Standard");

        private ARRoute route;
        private global::SydenorLib.Video.IVideoSync videoSync;
        /// <summary>
        /// Subtracted from every model position in UpdateTransform; cameraOffsetChanged is true for
        /// the update in which it changed, and it forces every model's transform to be rebuilt.
        /// </summary>
        private Vector3 cameraOffset;
        private bool cameraOffsetChanged;

        private readonly ARSceneControllerEditor sceneController;

        /// <summary>
        /// Frames from the latest public Update and from the one before it; their difference tells
        /// the per-model pass whether to resample animations and whether a sound frame was crossed.
        /// </summary>
        private float currentFrame;
        private float previousFrame;

        /// <summary>
        /// Clock time of the last public Update and the seconds since the one before; the delta
        /// stays 0 until the second call.
        /// </summary>
        private TimeSpan? updateTimestamp;
        private double updateDeltaTime;

        private bool overrideVisibility;


        public ARSceneModelsControllerEditor(ARSceneControllerEditor sceneController, GameObject modelsGameObject)
        {
            this.modelsGameObject = modelsGameObject;
            this.sceneController = sceneController;
        }

        public GameObject GameObject => modelsGameObject;

        /// <summary>
        /// Must be called before any update, because route and videoSync are used by
        /// UpdateTransform, UpdateOffsets and animation sampling.
        /// </summary>
        public void Init(ARRoute arRoute, global::SydenorLib.Video.IVideoSync videoSync)
        {
            route = arRoute;
            this.videoSync = videoSync;
        }

        public void Clean()
        {
            // Iterates over a copy because RemoveModel removes entries from the dictionary, and
            // changing a Dictionary while enumerating its values would throw. Assets are not
            // unloaded here.
            foreach (var model in models.Values.ToList())
                RemoveModel(model.Id);
        }

        public void AddModel(ARModelEditor model)
        {
            // Dictionary.Add throws if a model with the same Id is already present. The new model
            // is updated at once with no visibility range, so until the next public Update it is
            // active only if it is a mask, sound, in-ride message or has an active animation.
            models.Add(model.Id, model);
            Update(model);
        }

        public ARModelEditor GetModel(Guid id)
        {
            models.TryGetValue(id, out var model);
            return model;
        }

        public IEnumerable<ARModelEditor> GetModels()
        {
            return models.Values;
        }

        public bool RemoveModel(Guid id, bool unloadAsset = false)
        {
            // Returns false for an unknown Id; unloadAsset also releases the loaded asset by the
            // model's file path.
            if (!models.Remove(id, out var model))
                return false;

            model.DestroyInstance();

            if (unloadAsset)
                ARCustomModelLoader.UnloadAsync(model.FilePath);

            return true;
        }

        public void Update(Vector3 cameraOffset, float currentFrame, (float startFrame, float endFrame) frameVisibilityRange)
        {
            // previousFrame must take the old current frame before it is overwritten, since
            // animation resampling and the sound crossing test compare the two.
            previousFrame = this.currentFrame;
            this.currentFrame = currentFrame;

            cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;

            // The delta is measured on the clock, not in frames; the first call only records the
            // timestamp.
            var now = global::SydenorLib.Utils.Clocks.Clock.Now;
            if (updateTimestamp != null)
                updateDeltaTime = (now - updateTimestamp.Value).TotalSeconds;
            updateTimestamp = now;

            foreach (var model in models.Values)
                Update(model, frameVisibilityRange);
        }

        public void UpdateModel(ARModelEditor model, (float startFrame, float endFrame) frameVisibilityRange)
        {
            // Reevaluates one model with the stored frames without advancing them, so
            // previousFrame, the delta and the camera-offset flag keep their values from the last
            // public Update.
            Update(model, frameVisibilityRange);
        }

        public void ReplaceStickerShaders(Shader shader)
        {
            // Only models that have an instance and the "sticker" tag are affected. Setting
            // sharedMaterial.shader changes the shared material, so every renderer that uses that
            // material gets the new shader too.
            var stickers = GetModels().Where(x => x.Instance != null && x.HasTag("sticker")).ToList();
            foreach (var sticker in stickers)
            {
                sticker.Instance.GetComponent<Renderer>().sharedMaterial.shader = shader;
            }
        }

        public List<ARModelKeyPointData> Serialize()
        {
            // The output is ordered by model frame; models without Data are left out.
            var models = this.models.Values.OrderBy(m => m.Frame);
            var list = new List<ARModelKeyPointData>();
            foreach (var model in models)
            {
                var data = Serialize(model);
                if (data != null)
                    list.Add(data);
            }
            return list;
        }

        public List<ARAssetData> GetBackupAssets()
        {
            // DistinctBy keeps the first model for each asset URL, so each URL appears once in the
            // result.
            return models.Values.Where(item => item.Data != null).DistinctBy(item => item.Data.AssetUrl).Select(item => item.Data).ToList();
        }

        /// <summary>
        /// Places objectToBeAligned one of its own lengths along the route past referenceModel, or
        /// one length back when reverse is set. It then snaps the two bounding boxes together,
        /// turns the object to follow the trajectory and the surface, snaps again and corrects the
        /// frame from the final position. Instance.Active is forced on for both models and restored
        /// at the end; UpdateTransform and UpdateOffsets skip any instance whose game object is not
        /// active.
        /// </summary>
        public void AlignsToReferenceObject(ARModelEditor objectToBeAligned, ARModelEditor referenceModel, bool fixReferenceRotation, bool reverse = false)
        {
            // Nudges the object 0.3 along its route-space z offset (negative when reverse),
            // rebuilds its transform, shifts its world position back by the max-minus-min
            // difference returned by VectorUtils.AlignBoundingBoxes, and writes the moved
            // transform back into the offsets.
            void Align()
            {
                var offset = reverse ? -0.3f : 0.3f;
                objectToBeAligned.PositionOffset += new Vector3(0, 0, offset);
                UpdateTransform(objectToBeAligned);
                var (objectToBeAlignedBoundsMin, objectToBeAlignedBoundsMax) = VectorUtils.AlignBoundingBoxes(referenceModel, objectToBeAligned, sceneController);
                var diff = objectToBeAlignedBoundsMax - objectToBeAlignedBoundsMin;
                objectToBeAligned.Instance.transform.position -= diff;
                UpdateOffsets(objectToBeAligned);
            }

            var objectAlignedActive = objectToBeAligned.Instance.Active;
            var referenceAlignedActive = referenceModel.Instance.Active;
            objectToBeAligned.Instance.Active = referenceModel.Instance.Active = true;

            var messageObjectTransform = objectToBeAligned.Instance.transform;
            
            UpdateTransform(objectToBeAligned);
            UpdateTransform(referenceModel);
            
            // Measures the object along the route direction at its current frame. The first and
            // last points are the bounding corners at the two extremes of local Z, and the dot
            // products give the length from the first point to the pivot, from the pivot to the
            // last point, and in total.
            var corners = VectorUtils.GetTransformedBoundsCorners(messageObjectTransform);
            var rotation = route.GetTrajectoryOrientation(objectToBeAligned.Frame);
            var firstPoint = VectorUtils.FindExtremeLocalZVector(corners, rotation, true);
            var lastPoint = VectorUtils.FindExtremeLocalZVector(corners, rotation, false);
            var direction = lastPoint - firstPoint;

            var forward = rotation * Vector3.forward;
            var firstVectorLength = Vector3.Dot(messageObjectTransform.position - firstPoint, forward);
            var lastVectorLength = Vector3.Dot(lastPoint - messageObjectTransform.position, forward);
            var currentLength = Vector3.Dot(direction, forward);

            // Example: with the reference at route distance 500 and an object length of 4, the new
            // frame is the one at distance 504, or at 496 with reverse.
            var toRender = reverse ? -currentLength : currentLength;
            objectToBeAligned.Frame = (float)route.GetFrameAtDistance(route.GetDistanceForFrame(referenceModel.Frame) + toRender);
            
            Align();
            
            // The frame has changed, so the forward direction is taken again and both end points
            // are rebuilt from the stored lengths rather than from the old corners.
            rotation = route.GetTrajectoryOrientation(objectToBeAligned.Frame);
            forward = rotation * Vector3.forward;
            firstPoint = messageObjectTransform.position - forward * firstVectorLength;
            lastPoint = messageObjectTransform.position + forward * lastVectorLength;

            // A frame window from GetFrame with -10 and 10, in which FindPointOnTrajectory
            // projects both end points onto the route.
            var computedFrame = sceneController.GetFrame(objectToBeAligned.Frame, -10);
            var start = Mathf.FloorToInt(computedFrame);
            var end = Mathf.CeilToInt(sceneController.GetFrame(objectToBeAligned.Frame, 10));

            var firstPointOnTrajectory = VectorUtils.FindPointOnTrajectory(firstPoint, firstPoint, start, end, sceneController);
            var lastPointOnTrajectory = VectorUtils.FindPointOnTrajectory(lastPoint, firstPoint, start, end, sceneController);
            var normalToTrajectory = lastPointOnTrajectory - firstPointOnTrajectory;

            // Surface direction at the object's frame, taken as the difference between surface
            // points at offsets 0 and -3; AlignObjectToVector uses it together with the trajectory
            // vector.
            var normalOnCurrentFrame = VectorUtils.GetPointOnSurfaceCameraSpace(objectToBeAligned.Frame, 0, route) -
                                       VectorUtils.GetPointOnSurfaceCameraSpace(objectToBeAligned.Frame, -3f, route);

            VectorUtils.AlignObjectToVector(objectToBeAligned, normalToTrajectory, normalOnCurrentFrame, route);

            // Align starts with UpdateTransform, which rebuilds the instance from the offsets, so
            // any change AlignObjectToVector made to the instance transform has to be stored in
            // the offsets first.
            UpdateOffsets(objectToBeAligned);

            Align();
            
            objectToBeAligned.Frame = sceneController.GetRoutePosition(messageObjectTransform.position, start).frame;// position > frame transformation caused by rotation has introduced precision error that needs to be corrected
            UpdateOffsets(objectToBeAligned);

            //DEBUG
            DebugUtils.DrawCross(firstPoint, Color.blue, .3f, 20f);
            DebugUtils.DrawCross(lastPoint, Color.magenta, .3f, 20f);
            Debug.DrawLine(firstPoint, lastPoint, Color.green, 20f);
            Debug.DrawLine(firstPointOnTrajectory, lastPointOnTrajectory, Color.yellow, 20f);

            // Gives the reference the same rotation relative to its own forward direction as the
            // aligned object has relative to its forward direction, then aligns the boxes again.
            if (fixReferenceRotation)
            {
                var referenceForward = VectorUtils.GetObjectForwardDirection(referenceModel, route);
                var objectForward = VectorUtils.GetObjectForwardDirection(objectToBeAligned, route);

                var referenceForwardVector = referenceForward * Vector3.forward;
                var objectForwardVector = objectForward * Vector3.forward;

                var objectLocalRotation = Quaternion.Inverse(Quaternion.LookRotation(objectForwardVector, objectToBeAligned.Instance.transform.up)) * objectToBeAligned.Instance.transform.rotation;
                var updatedReferenceRotation = Quaternion.LookRotation(referenceForwardVector, referenceModel.Instance.transform.up);

                referenceModel.Instance.transform.rotation = updatedReferenceRotation * objectLocalRotation;
                UpdateOffsets(referenceModel);
                Align();
            }

            // Restores the activity both instances had before alignment.
            objectToBeAligned.Instance.Active = objectAlignedActive;
            referenceModel.Instance.Active = referenceAlignedActive;
        }

        /// <summary>
        /// The per-model pass runs in a fixed order: create or destroy the instance, hide an
        /// animated model that is outside its key range, sample the animation, decide activity and
        /// crosshatching, rebuild the transform when needed, then check the sound. A null
        /// frameVisibilityRange, as from AddModel, makes the range test false.
        /// </summary>
        private void Update(ARModelEditor model, (float startFrame, float endFrame)? frameVisibilityRange = null)
        {
            bool shouldUpdate = false;
            var shouldInstantiate = ShouldInstantiate(model);
            // shouldUpdate is true only when an instance was created here, so the new instance
            // gets its first transform below.
            if (model.Instance == null && shouldInstantiate)
                shouldUpdate = TryInstantiate(model);
            else if (model.Instance != null && !shouldInstantiate)
                model.DestroyInstance();

            // Skipped while ForceUpdateAnimation is set, so a forced update can still sample keys
            // for a model outside its range. The test uses the scene controller's current frame,
            // and a hidden model returns before the transform and sound steps.
            if (model.Instance != null && !model.Animation.IsNullOrEmpty() && model.IsHiddenOutsideAnimationRange && !model.ForceUpdateAnimation)
            {
                // animated models are deactivated if they are outside animation key range

                bool isVisible = model.IsVisible(sceneController.CurrentFrame);
                model.Instance.gameObject.SetActive(isVisible);

                if (!isVisible) return;
            }

            bool isAnimationActive = false;
            
            if (previousFrame != currentFrame || model.ForceUpdateAnimation)
            {
                // Clamping is off only when holding camera distance is allowed globally and the
                // model asks for it. Outside the key range, the sampled frame then follows
                // currentFrame instead of sticking to the first or last key, so the model keeps
                // moving with the camera.
                if (TryGetAnimationKey(model.Animation, currentFrame, out var animationKey, !AllowHoldCameraDistance || !model.HoldCameraDistance))
                {
                    model.ForceUpdateAnimation = false;
                    // The key frame is turned into a route distance, the key's distance is added,
                    // and the sum is turned back into a frame. Example: a key frame at distance
                    // 1000 with a key distance of 5 places the model at the frame for distance
                    // 1005.
                    model.Frame = videoSync.GetVideoFrameAtDistance(videoSync.GetDistanceForVideoFrame(animationKey.Frame) + animationKey.Distance);
                    model.PositionOffset = animationKey.PositionOffset;
                    model.RotationOffset = animationKey.RotationOffset;
                    model.Scale = animationKey.Scale;
                    isAnimationActive = true;
                }
            }

            bool wasDisabled = false;

            bool isCustomVisibility = model.CustomVisibility;
            if (model.Instance != null)
            {
                bool isInVisibilityRange;

                // With custom visibility the end is Visibility frames past the current scene
                // frame; otherwise it is the range's end frame. With override on, both end 2000
                // frames past the current frame. Example: at current frame 100 with Visibility 50,
                // a model at frame 150 is visible and one at 151 is not.
                if (isCustomVisibility)
                {
                    isInVisibilityRange = frameVisibilityRange != null &&
                                          (overrideVisibility
                                              ? model.Frame >= frameVisibilityRange.Value.startFrame && model.Frame <= sceneController.CurrentFrame + OverrideVisibilityFramesVision
                                              : model.Frame >= frameVisibilityRange.Value.startFrame && model.Frame - Epsilon <= sceneController.CurrentFrame + model.Visibility);
                }
                else
                {
                    isInVisibilityRange = frameVisibilityRange != null &&
                                          (overrideVisibility
                                              ? model.Frame >= frameVisibilityRange.Value.startFrame && model.Frame <= sceneController.CurrentFrame + OverrideVisibilityFramesVision
                                              : model.Frame >= frameVisibilityRange.Value.startFrame && model.Frame - Epsilon <= frameVisibilityRange.Value.endFrame);
                }

                // Masks, sounds and in-ride messages stay active whatever the range, and an active
                // animation also keeps a model shown. wasDisabled marks a model that is switched
                // on in this update, so its transform is rebuilt below.
                var value = model.IsMaskObject || model.IsSound || model.IsInRideMessage || isInVisibilityRange || isAnimationActive;
                wasDisabled = (value) && !model.Instance.Active;
                model.Instance.Active = value;

                // In override mode, a shown model that is not a mask and lies past its normal
                // visibility end is crosshatched. Example: with range end 300 and current frame
                // 100, a model at 500 is shown by override (500 ≤ 2100) and crosshatched because
                // 500 is past 300.
                if (!model.IsMaskObject && overrideVisibility && model.Instance.Active && (isCustomVisibility || frameVisibilityRange != null))
                {
                    if (model.Frame - Epsilon > (isCustomVisibility ? sceneController.CurrentFrame + model.Visibility : frameVisibilityRange.Value.endFrame))
                        AddCrossHatch(model);
                    else
                        RemoveCrossHatch(model);
                }
            }

            // UpdateTransform clears NeedsUpdateTransform.
            if (shouldUpdate || cameraOffsetChanged || model.NeedsUpdateTransform || wasDisabled)
                UpdateTransform(model);

            CheckPlaySound(model);
        }

        public void SetOverrideVisibility(bool value)
        {
            // The per-model pass adds or removes crosshatching only while override is on, so
            // turning override off strips it from every model here.
            overrideVisibility = value;

            sceneController.SetModelsActive(true);

            if (!value)
            {
                foreach (var model in models.Values)
                    RemoveCrossHatch(model);
            }
        }

        private void RemoveCrossHatch(ARModelEditor model)
        {
            // The IsCrosshatched flag makes repeated calls do nothing. Only materials whose shader
            // is the crosshatched one are switched back. Renderer.materials returns the renderer's
            // own material instances, so shared materials are not changed.
            if (model.IsCrosshatched)
            {
                model.IsCrosshatched = false;
                var renderers = model.Instance.GetComponentsInChildren<Renderer>();
                foreach (var renderer in renderers)
                {
                    for (int i = 0; i < renderer.materials.Length; i++)
                    {
                        if (renderer.materials[i].shader == crosshatchedShader)
                            renderer.materials[i].shader = standardShader;
                    }
                }
            }
        }

        private void AddCrossHatch(ARModelEditor model)
        {
            if (!model.IsCrosshatched)
            {
                model.IsCrosshatched = true;
                var renderers = model.Instance.GetComponentsInChildren<Renderer>();
                foreach (var renderer in renderers)
                {
                    for (int i = 0; i < renderer.materials.Length; i++)
                    {
                        // Matching is by shader name against the standard shader, so materials
                        // with any other shader keep that shader.
                        if (renderer.materials[i].shader.name.Equals(standardShader.name))
                            renderer.materials[i].shader = crosshatchedShader;
                    }
                }
            }
        }

        public void UpdateTransform(ARModelEditor model)
        {
            if (model.Instance == null || !model.Instance.gameObject.activeSelf)
                return; // instance not instantiated or model not visible


            // World position is the camera position at the model's frame, plus the offset rotated
            // by the route orientation, minus the camera offset; the world rotation is that
            // orientation times RotationOffset.
            var rotation = route.GetTrajectoryOrientation(model.Frame);
            var pos = route.GetCameraPosition(model.Frame);
            var posOffset = rotation * model.PositionOffset;
            model.SetPosition(pos + posOffset - cameraOffset);
            model.SetRotation(rotation * model.RotationOffset);
            model.SetLocalScale(model.Scale);
            model.NeedsUpdateTransform = false;
        }

        public void UpdateOffsets(ARModelEditor model)
        {
            if (model.Instance == null || !model.Instance.gameObject.activeSelf)
                return; // instance not instantiated or model not visible


            // Inverse of UpdateTransform. The instance's world position is taken relative to the
            // filtered camera position at the model's frame, which is measured from the camera
            // position at the current scene frame less the scene's origin offset; the result and
            // the world rotation are then rotated back by the route orientation at the model's
            // frame.
            var pos = route.GetCameraPosition(sceneController.CurrentFrame) - ARSceneControllerEditor.CameraOriginOffset;
            var rotation = Quaternion.Inverse(route.GetTrajectoryOrientation(model.Frame));
            var modelPos = route.GetFilteredCameraPosition(model.Frame) - pos;
            var instanceTransform = model.Instance.transform;
            var instanceGlobalRotation = instanceTransform.rotation;
            model.RotationOffset = rotation * instanceGlobalRotation;
            model.PositionOffset = rotation * (instanceTransform.position - modelPos);
            model.Scale = instanceTransform.localScale;
        }

        /// <summary>
        /// Sorts the keys by frame and finds the first key at or after currentFrame. Example with
        /// keys at 10, 20 and 30: frame 15 interpolates halfway between 10 and 20. Frame 5 takes
        /// key 10's values with frame 10, or frame 5 when clamp is false. Frame 35 takes key 30's
        /// values in the same way. A null or empty list returns false with a default key.
        /// </summary>
        public bool TryGetAnimationKey(List<ARAnimationKey> animation, float currentFrame, out ARAnimationKey key, bool clamp = true)
        {
            if (animation.IsNullOrEmpty())
            {
                key = default;
                return false;
            }

            // ToList builds a new list, so the caller's list keeps its order.
            animation = animation.OrderBy(k => k.Frame).ToList();

            int index = 0;
            foreach (var item in animation)
            {
                if (item.Frame >= currentFrame)
                    break; // currentFrame is within or before animation range
                index++;
            }

            float frame, distance;
            Vector3 positionOffset, scale;
            Quaternion rotationOffset;

            if (index <= 0)
            {
                // before animation range
                frame = clamp ? animation[0].Frame : currentFrame;
                distance = animation[0].Distance;
                positionOffset = animation[0].PositionOffset;
                rotationOffset = animation[0].RotationOffset;
                scale = animation[0].Scale;
            }
            else if (index >= animation.Count)
            {
                // after animation range
                frame = clamp ? animation[animation.Count - 1].Frame : currentFrame;
                distance = animation[animation.Count - 1].Distance;
                positionOffset = animation[animation.Count - 1].PositionOffset;
                rotationOffset = animation[animation.Count - 1].RotationOffset;
                scale = animation[animation.Count - 1].Scale;
            }
            else
            {
                // inside animation range
                var prev = animation[index - 1];
                var next = animation[index];
                // InverseLerp gives 0 at prev and 1 at next; rotation uses Slerp between the two
                // key rotations.
                float lerpTime = Mathf.InverseLerp(prev.Frame, next.Frame, currentFrame);
                frame = currentFrame;
                distance = Mathf.Lerp(prev.Distance, next.Distance, lerpTime);
                positionOffset = Vector3.Lerp(prev.PositionOffset, next.PositionOffset, lerpTime);
                rotationOffset = Quaternion.Slerp(prev.RotationOffset, next.RotationOffset, lerpTime);
                scale = Vector3.Lerp(prev.Scale, next.Scale, lerpTime);
            }

            key = new ARAnimationKey(frame, distance, positionOffset, rotationOffset, scale);
            return true;
        }

        private bool ShouldInstantiate(ARModelEditor model)
        {
            // Sound models follow SoundsActive and all other models follow ModelsActive.
            return model.IsSound ? SoundsActive : ModelsActive;
        }

        private bool TryInstantiate(ARModelEditor model)
        {
            // Returns false when there is no file path or the loader gives no prefab; true means a
            // new instance exists and needs its first transform.
            if (model.FilePath == null)
                return false;

            GameObject prefab = ARCustomModelLoader.GetOrLoadModel(model.FilePath, out _);
            if (prefab == null)
                return false;

            model.Instance = Instantiate(prefab);

            ObjectOutlineController.UpdateModel(model);
            DepthModelHelper.InitDepthMaskObjects(model, sceneController.ShowMaskModels);

            return model.Instance != null;
        }

        private ARModelScript Instantiate(GameObject prefab)
        {
            // The copy is parented under the models root and put on the AR layer; the added
            // ARModelScript becomes the model's instance.
            var modelGameObject = UnityEngine.Object.Instantiate(prefab, modelsGameObject.transform);
            ARUtils.SetARModelLayer(modelGameObject);
            var modelScript = modelGameObject.AddComponent<ARModelScript>();
            return modelScript;
        }

        private void CheckPlaySound(ARModelEditor model)
        {
            // Plays a one-time sound only when this update crossed its frame going forward, that
            // is previousFrame < PlaySoundFrame ≤ currentFrame. The delta has to be above 0 and at
            // most 1 second, which rejects the first update and long stalls.
            if (!model.IsOneTimeSound || !model.IsValidPlaySoundFrame)
                return;

            if (updateDeltaTime <= 0 || updateDeltaTime > 1)
                return;

            if (previousFrame >= model.PlaySoundFrame)
                return;

            if (currentFrame < model.PlaySoundFrame)
                return;

            var audioSource = model.AudioSource;
            if (audioSource == null)
                return;

            // limit playback speed at which the sound is played
            var previousDistance = sceneController.GetDistance(previousFrame);
            var currentDistance = sceneController.GetDistance(currentFrame);
            var playbackSpeed = (currentDistance - previousDistance) / updateDeltaTime;
            if (playbackSpeed <= 0 || playbackSpeed > MaxTriggerSpeed)
                return;

            audioSource.Play();
        }

        private ARModelKeyPointData Serialize(ARModelEditor model)
        {
            // Returns null for a model without Data, so the list version can drop it. Rotation is
            // stored as Euler angles, and a null animation or in-ride message stays null.
            if (model.Data == null)
                return null;

            var data = new ARModelKeyPointData
            {
                AssetUrl = model.Data.AssetUrl,
                Name = model.Name,
                Frame = model.Frame,
                PositionOffset = new VectorData(model.PositionOffset),
                RotationOffset = new VectorData(model.RotationOffset.eulerAngles),
                Scale = new VectorData(model.Scale),
                Animation = model.Animation?.Select(a => a.Serialize()).ToList(),
                IsHiddenOutsideAnimationRange = model.IsHiddenOutsideAnimationRange,
                HoldCameraDistance = model.HoldCameraDistance,
                Visibility = model.Visibility,
                CustomVisibility = model.CustomVisibility,
                IsSound = model.IsSound,
                PlaySoundFrame = model.PlaySoundFrame,
                InRideMessage = model.InRideMessage?.Serialize(),
                IsMaskObject = model.IsMaskObject
            };

            return data;
        }
    }
}
