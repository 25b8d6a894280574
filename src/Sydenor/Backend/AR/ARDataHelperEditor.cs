/*
 * Builds an exported AR data package from a source ARData and an editor scene description.
 * CreateARData is the entry point. It copies camera tracks and panoramas from the source. It
 * derives lighting, shadow, lane, visibility and light-rotation keys from the scene data. Source
 * chunks and scene models become object records, and models that carry in-ride messages become
 * messages instead. Frames and distances are converted through IVideoSync throughout, and object
 * distances are shifted back by startDistance. Trajectory offsets are read from the static
 * RouteTransformerManager, and chunk meshes are saved through it as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Sydenor.Backend.AR.Route;
using SydenorLib.AR;
using SydenorLib.Common;
using SydenorLib.Logging;
using SydenorLib.Maths.Spline;
using SydenorLib.Utils;
using SydenorLib.Video;
using UnityEngine;

namespace Sydenor.Backend.AR
{
  public static class ARDataHelperEditor
  {
    /// <summary>
    /// Number of frames before a shadow-on key, or after a shadow-off key, at which
    /// GenerateMergedLightingAndShading inserts an extra lighting key, so that the light change
    /// blends over that span.
    /// </summary>
    private const    int           interpolateShadowsFrames = 5;
    private static   ILogger       Log                      = SydenorLogger.GetLogger();
    /// <summary>
    /// Version is fixed at 2 and panoramas pass through unchanged. Building the objects writes a
    /// mesh file for every source chunk into chunksLocalPath. exportLocalChunkPaths decides whether
    /// those files' full paths replace each chunk's CustomUrl.
    /// </summary>
    public static    ARData CreateARData(
      ARData sourceData,
      Serialization.ARSceneData sceneData,
      string chunksLocalPath,
      IVideoSync videoSync,
      float startDistance,
      bool leftHanded,
      bool exportLocalChunkPaths = false
    )
    {
      return new ARData
      {
        Version       = 2,
        Route         = CreateRoute(sourceData, sceneData, videoSync, leftHanded),
        Objects       = CreateObjects(sourceData, sceneData, chunksLocalPath, videoSync, startDistance, exportLocalChunkPaths),
        Panoramas     = sourceData.Panoramas,
        Panoramas20   = sourceData.Panoramas20,
        InRideMessages = CreateInRideMessages(sceneData)
      };
    }

    private static ARRouteData CreateRoute(ARData sourceData,
                                           Serialization.ARSceneData sceneData,
                                           IVideoSync    videoSync,
                                           bool leftHandedTraffic)
    {
      var route = sourceData.Route;
      // The vertical trajectory offsets come from RouteTransformerManager's current frames, not
      // from sourceData.Route.
      var (leftFrames, rightFrames, leftOffsets, rightOffsets) = CreateSimplifiedTrajectoryData();
      var mergedToneAndShadowPoints = GenerateMergedLightingAndShading(sceneData);

      // Each frames array is built from the same key list as its values array, in the same order,
      // so index i of one pairs with index i of the other.
      return new ARRouteData
      {
        Visibility = CreateVisibilities(sceneData, videoSync, route.CameraPositions.Length),

        CameraPositions = route.CameraPositions,
        CameraRotations = route.CameraRotations,
        CameraRotationsRear = route.CameraRotationsRear,

        LightRotationFrames = sceneData.LightDirections
                                       .Select(kp => Mathf.Max(0, videoSync.GetVideoFrameAtDistance(videoSync.GetDistanceForVideoFrame(kp.Frame)))).ToArray(),
        LightRotations = CreateLightRotations(sceneData),

        MainRiderTrajectory  = route.MainRiderTrajectory,
        LeftTrajectoryFrames  = leftFrames,
        LeftTrajectoryVerticalOffsets = leftOffsets,
        RightTrajectoryFrames = rightFrames,
        RightTrajectoryVerticalOffsets = rightOffsets,

        ShadowIntensityFrames = mergedToneAndShadowPoints.Select(kp => Mathf.Max(0, videoSync.GetVideoFrameAtDistance(videoSync.GetDistanceForVideoFrame(kp.Frame)))).ToArray(),
        ShadowIntensities     = mergedToneAndShadowPoints.Select(kp => kp.Intensity).ToArray(),
        LightingFrames        = mergedToneAndShadowPoints.Select(kp => Mathf.Max(0, videoSync.GetVideoFrameAtDistance(videoSync.GetDistanceForVideoFrame(kp.Frame)))).ToArray(),
        Lightings             = mergedToneAndShadowPoints.Select(kp => CreateLighting(kp)).ToArray(),

        SlamSegments                 = route.SlamSegments,
        CameraProjectionParameters   = route.CameraProjectionParameters,
        LeftHanded                   = leftHandedTraffic,
        VideoFrameOffset             = route.VideoFrameOffset,
        VideoFrameOffsetMac          = route.VideoFrameOffsetMac,
        CameraHeight                 = route.CameraHeight,
        LeftSideOffsetFrames         = sceneData.LaneDefinition.Left.Select(kp => (int) kp.Frame).ToArray(),
        LeftSideOffsets              = sceneData.LaneDefinition.Left.Select(kp => kp.Value).ToArray(),
        RightSideOffsetFrames        = sceneData.LaneDefinition.Right.Select(kp => (int) kp.Frame).ToArray(),
        RightSideOffsets             = sceneData.LaneDefinition.Right.Select(kp => kp.Value).ToArray()
      };
    }

    /// <summary>
    /// Merges lighting and shading key points.
    /// </summary>
    private static List<Serialization.ARLightingKeyPointData> GenerateMergedLightingAndShading(Serialization.ARSceneData sceneData)
    {
      const int shadowInterpolationFrames = interpolateShadowsFrames;
      var mergedKeyPoints = new List<Serialization.ARLightingKeyPointData>();
      
      var lightings = sceneData.Lightings;
      var shadings = sceneData.Shadings;

      // A lighting key is dropped when the latest shading key at or before its frame set InShadow
      // to true; a null InShadow keeps the state of the key before it. The break relies on
      // shadings being ordered by frame. For example, with shadings at 10 (true) and 50 (false), a
      // lighting key at 30 is dropped and one at 60 is kept.
      for (int i = 0; i < lightings.Count; i++)
      {
        var lightingKeyPoint = lightings[i];

        bool inShadow = false;
        for (int j = 0; j < shadings.Count; j++)
        {
          if (shadings[j].Frame > lightingKeyPoint.Frame)
            break;

          inShadow = shadings[j].InShadow ?? inShadow;
        }

        if (!inShadow) 
        {
          mergedKeyPoints.Add(lightingKeyPoint);
        }
      }

      // Every shading key is kept as it is. Each key whose InShadow is set also gets a companion
      // key 5 frames earlier when it enters shadow, or 5 frames later when it leaves. For example,
      // a shadow-on key at frame 100 adds a key at frame 95.
      for (int i = 0; i < shadings.Count; i++) 
      {
        var shading = shadings[i];
        mergedKeyPoints.Add(shading);
        
        if (shading.InShadow != null)
        {
          var interpolationFrame = new Serialization.ARLightingKeyPointData();
          interpolationFrame.Frame = shading.InShadow.Value ? shading.Frame - shadowInterpolationFrames : shading.Frame + shadowInterpolationFrames;
          bool wasLighInStrongerThanShadow = false;

          // At this point we have shadow interpolation frame
          // we need to find tone (light strength) keyframe, next after it
          // to find light strength on shadow interpolation frame. 
          for (int j = 0; j < lightings.Count; j++) {
            if (lightings[j].Frame > interpolationFrame.Frame)
            {
              wasLighInStrongerThanShadow = true;
              // previous frame for light will correspond with next 
              // frame for shadow
              var shadowLightStrengthFrom = j > 0 ? lightings[j - 1] : lightings[j];
              var lightLightStrengthFrom = lightings[j];
              var delta = interpolationFrame.Frame - shadowLightStrengthFrom.Frame;
              var interpolationScale = lightLightStrengthFrom.Frame - shadowLightStrengthFrom.Frame;
              var interpolationT = shadowLightStrengthFrom.Frame != lightLightStrengthFrom.Frame ? delta / interpolationScale : 0;
              interpolationFrame.Intensity = Mathf.Lerp(shadowLightStrengthFrom.Intensity, lightLightStrengthFrom.Intensity, interpolationT);
              interpolationFrame.ShadowStrength = Mathf.Lerp(shadowLightStrengthFrom.ShadowStrength, lightLightStrengthFrom.ShadowStrength, interpolationT);
              interpolationFrame.Ambient = Mathf.Lerp(shadowLightStrengthFrom.Ambient, lightLightStrengthFrom.Ambient, interpolationT);
              interpolationFrame.Temperature = Mathf.Lerp(shadowLightStrengthFrom.Temperature, lightLightStrengthFrom.Temperature, interpolationT);
              break;
            }
          }
          
          // Shadow interpolation frame is later than any lighting frame
          if (!wasLighInStrongerThanShadow)
          {
            // interpolation ignored
            // Copy values from the last lighting key point
            var lastLightFrame = lightings.Count > 0 ? CreateLighting(lightings.Last()) : ARLightingData.Default;
            interpolationFrame.Intensity = lastLightFrame.Intensity;
            interpolationFrame.ShadowStrength = lastLightFrame.ShadowStrength;
            interpolationFrame.Ambient = lastLightFrame.Ambient;
            interpolationFrame.Temperature = lastLightFrame.Temperature;
          }
          
          mergedKeyPoints.Add(interpolationFrame);
        }
      }

      // List.Sort is not stable, so keys that share a frame may come out in any order.
      mergedKeyPoints.Sort((x, y) => x.Frame.CompareTo(y.Frame));
      return mergedKeyPoints;
    }

    /// <summary>
    /// Samples left and right vertical offsets at every frame. Each series is then reduced within a
    /// tolerance to a set of kept frames, and only the offsets at those frames are returned.
    /// </summary>
    private static (int[], int[], float[], float[]) CreateSimplifiedTrajectoryData() 
    {
      var totalFrameCount = RouteTransformerManager.FrameCount;

      var leftOffsets = new float[totalFrameCount];
      var rightOffsets = new float[totalFrameCount];

      for(int i = 0; i < totalFrameCount; i++)
      {
        RouteTransformerManager.VerticalOffsetsOnTrajectoryOnExactFrame(i, out float leftOffset, out float rightOffset);
        leftOffsets[i] = leftOffset;
        rightOffsets[i] = rightOffset;
      }

      List<int> simplifiedFramesRef = new List<int>();
      float offsetTolerance = 0.0005f; // Arbitrary, chosen from experience.
      TrajectorySimplification.SimplifyTrajectory(leftOffsets, offsetTolerance, ref simplifiedFramesRef);
      // The left frames are copied to an array before the same list is passed again for the right
      // side.
      int[] leftFrames = simplifiedFramesRef.ToArray();

      float[] simplifiedLeftOffsets = new float[leftFrames.Length];
      for(int i = 0; i < leftFrames.Length; i++)
        simplifiedLeftOffsets[i] = leftOffsets[leftFrames[i]];

      TrajectorySimplification.SimplifyTrajectory(rightOffsets, offsetTolerance, ref simplifiedFramesRef);
      int[] rightFrames = simplifiedFramesRef.ToArray();

      float[] simplifiedRightOffsets = new float[rightFrames.Length];
      for(int i = 0; i < rightFrames.Length; i++)
        simplifiedRightOffsets[i] = rightOffsets[rightFrames[i]];

      return (leftFrames, rightFrames, simplifiedLeftOffsets, simplifiedRightOffsets);
    }

    /// <summary>
    /// Returns, for each video frame, how many frames ahead content stays visible. The look-ahead
    /// distance comes from a linear spline of the scene's visibility keys.
    /// </summary>
    private static int[] CreateVisibilities(Serialization.ARSceneData sceneData, IVideoSync videoSync, int frameCount)
    {
      var spline = new LinearSpline();
      foreach (var visibility in sceneData.Visibilities)
      {
        var distance = videoSync.GetDistanceForVideoFrame(visibility.Frame);
        // Each key is placed 8 distance units before its own frame. A key whose shifted distance
        // falls below zero is logged and skipped.
        distance -= 8;
        if (distance < 0)
        {
          Log.Warn($"Invalid visibility key point at frame: {visibility.Frame}");
          continue;
        }

        var fadeOutVideoFrame = videoSync.GetVideoFrameAtDistance(distance);
        spline.AddPoint(fadeOutVideoFrame, visibility.Value);
      }

      var visibilities = new int[frameCount];
      for (int videoFrame = 0; videoFrame < frameCount; videoFrame++)
      {
        if (spline.Count > 0)
        {
          // h is a look-ahead distance. The result is the frame gap to the frame at current
          // distance plus h, and it is at least 1. For example, frame 200 at distance 500 with h =
          // 30 maps distance 530 to frame 260, which gives 60.
          var h = (float) spline.Y(videoFrame);
          var currentDistance = videoSync.GetDistanceForVideoFrame(videoFrame);
          var fadeOutDistance = currentDistance + h;
          var fadeOutFrame = videoSync.GetVideoFrameAtDistance(fadeOutDistance);
          visibilities[videoFrame] = (int) Mathf.Max(fadeOutFrame - videoFrame, 1);
        }
        else
        {
          // With no usable visibility keys, every frame gets a fixed look-ahead of 1000 frames.
          visibilities[videoFrame] = 1000;
        }
      }

      return visibilities;
    }

    private static VectorData[] CreateLightRotations(Serialization.ARSceneData sceneData)
    {
      var lightRotations = new List<VectorData>();
      foreach (var lightDirection in sceneData.LightDirections) 
      {
        // Convert to left handed coordinates.
        var originalXangle = lightDirection.Value.x;
        var originalYangle = lightDirection.Value.y;

        // X is kept, Y is turned by 180 degrees and Z is zeroed. A Y of 270 becomes 90. C# % keeps
        // the sign, so a Y of -200 becomes -20.
        lightRotations.Add(new VectorData 
        {
          x = originalXangle,
          y = (originalYangle + 180) % 360,
          z = 0
        });
      }
      return lightRotations.ToArray();
    }

    /// <summary>
    /// Source objects come first, followed by scene models. Models with an in-ride message are left
    /// out here and handled by CreateInRideMessages.
    /// </summary>
    private static ARObjectData[] CreateObjects(ARData sourceData,
                                                Serialization.ARSceneData sceneData,
                                                string chunksLocalPath,
                                                IVideoSync videoSync,
                                                float startDistance,
                                                bool   exportLocalChunkPaths = false)
    {
      var objects = new List<ARObjectData>();
      foreach (var src in sourceData.Objects)
      {
        var obj = CreateLocalChunk(src, chunksLocalPath, startDistance, exportLocalChunkPaths);
        objects.Add(obj);
      }

      foreach (var model in sceneData.Models)
      {
        if (model.InRideMessage == null)
        {
          var obj = CreateObject(model, videoSync, startDistance);
          objects.Add(obj);
        }
      }

      return objects.ToArray();
    }

    /// <summary>
    /// Copies an object record, and its CustomUrl becomes the base URL and the old CustomUrl joined
    /// by a slash.
    /// </summary>
    private static ARObjectData CreateChunk(ARObjectData from, string cdnBaseUrl)
    {
      return new ARObjectData
      {
        Hash                 = from.Hash,
        ObjectTypeId         = from.ObjectTypeId,
        Distance             = from.Distance,
        Frame                = from.Frame,
        PositionOffset       = from.PositionOffset,
        RotationOffset       = from.RotationOffset,
        Scale                = from.Scale,
        ManualVisibility     = from.ManualVisibility,
        TimeData             = from.TimeData,
        CustomUrl            = cdnBaseUrl + "/" + from.CustomUrl,
        ArName               = from.ArName
      };
    }

    /// <summary>
    /// Saves the mesh named ArName to chunksLocalPath joined with CustomUrl by a slash. The
    /// distance is re-based by subtracting startDistance.
    /// </summary>
    private static ARObjectData CreateLocalChunk(ARObjectData from, string chunksLocalPath, float startDistance, bool exportLocalChunkPaths = false)
    {
      string chunkFileName = chunksLocalPath + "/" + from.CustomUrl;
      RouteTransformerManager.SaveChunkMesh(from.ArName, chunkFileName);

      return new ARObjectData
      {
        Hash                 = from.Hash,
        ObjectTypeId         = from.ObjectTypeId,
        Distance             = from.Distance - startDistance,
        Frame                = from.Frame,
        PositionOffset       = from.PositionOffset,
        RotationOffset       = from.RotationOffset,
        Scale                = from.Scale,
        ManualVisibility     = from.ManualVisibility,
        TimeData             = from.TimeData,
        CustomUrl            = exportLocalChunkPaths ? chunkFileName : from.CustomUrl,
        ArName               = from.ArName
      };
    }

    /// <summary>
    /// When the model is animated, its frame and transform come from the first animation key;
    /// otherwise they come from the model's own fields.
    /// </summary>
    private static ARObjectData CreateObject(Serialization.ARModelKeyPointData model, IVideoSync videoSync, float startDistance)
    {
      float frame = GetObjectFrame(model, videoSync);
      
      var modelRes = new ARObjectData
      {
        Hash                 = null,
        ObjectTypeId         = 6, // Always asset, all chunks are pre-generated.
        Distance             = videoSync.GetDistanceForVideoFrame(frame) - startDistance,
        Frame                = frame,
        PositionOffset       = GetObjectPositionOffset(model),
        RotationOffset       = GetObjectRotationOffset(model),
        Scale                = GetObjectScale(model),
        ManualVisibility     = GetObjectVisibility(model, videoSync),
        TimeData             = CreateObjectTimeData(model, videoSync, startDistance),
        CustomUrl            = model.AssetUrl,
        ArName               = model.Name,
        IsSound              = model.IsSound,
        IsMaskObject         = model.IsMaskObject
      };
      // A PlaySoundFrame of -1 leaves the result's PlaySoundFrame at its default.
      if (model.PlaySoundFrame != -1)
      {
        modelRes.PlaySoundFrame = model.PlaySoundFrame;
      }
      return modelRes;
    }
    
    /// <summary>
    /// Uses Animation[0] as stored, not sorted. For example, a key at frame 100 sitting at distance
    /// 400, with a key Distance of 20, gives the frame at distance 420.
    /// </summary>
    private static float GetObjectFrame(Serialization.ARModelKeyPointData model, IVideoSync videoSync)
    {
      if (model.Animation.IsNullOrEmpty())
      {
        return model.Frame;
      }

      var distance = videoSync.GetDistanceForVideoFrame(model.Animation[0].Frame);
      return videoSync.GetVideoFrameAtDistance(distance + model.Animation[0].Distance);

    }
    
    private static VectorData GetObjectPositionOffset(Serialization.ARModelKeyPointData model)
    {
      if (model.Animation.IsNullOrEmpty())
      {
        return model.PositionOffset;
      }

      return model.Animation[0].PositionOffset;
    }

    public static VectorData GetObjectRotationOffset(Serialization.ARModelKeyPointData model)
    {
      if (model.Animation.IsNullOrEmpty())
      {
        return model.RotationOffset;
      }

      return model.Animation[0].RotationOffset;
    }

    public static VectorData GetObjectScale(Serialization.ARModelKeyPointData model)
    {
      if (model.Animation.IsNullOrEmpty())
      {
        return model.Scale;
      }

      return model.Animation[0].Scale;
    }

    /// <summary>
    /// For mask objects, the point 350 distance units before the model's frame is mapped back to a
    /// frame, and visibility is raised to at least that frame gap. Note that frameOfRider holds a
    /// distance. For example, model frame 1000 at distance 3000 gives distance 2650, then frame
    /// 880, then a gap of 120.
    /// </summary>
    public static float GetObjectVisibility(Serialization.ARModelKeyPointData model, IVideoSync videoSync)
    {
      if (model.IsMaskObject)
      {
        // Ensure object visibility won't end before rider will be visible.
        // In AR video world distance can be different.
        var frameOfRider = Mathf.Max(0, videoSync.GetDistanceForVideoFrame(model.Frame) - 350);
        var adjustedRiderFrameInMask = Mathf.Max(0, model.Frame - videoSync.GetVideoFrameAtDistance(frameOfRider));
        return Mathf.Max(model.Visibility, adjustedRiderFrameInMask);
      }
      return model.Visibility;
    }

    /// <summary>
    /// Returns null when there is no animation. Keys are sorted by frame, and each key's distance
    /// is its frame's distance plus the key's Distance offset, minus startDistance.
    /// </summary>
    private static ARObjectTimeTransformData[] CreateObjectTimeData(Serialization.ARModelKeyPointData model,
                                                                    IVideoSync    videoSync,
                                                                    float         startDistance)
    {
      if (model.Animation.IsNullOrEmpty()) 
      {
        return null;
      }
      
      var animationKeys = model.Animation.OrderBy(kp => kp.Frame).ToList();
      var timeData = new List<ARObjectTimeTransformData>();

      // When IsHiddenOutsideAnimationRange is set, adds a key 0.1 frame before the first key or
      // after the last one, clamped to the range 0 to LastVideoFrame. That key keeps the animation
      // key's X and Z but drops Y far below the scene.
      void AddHidingKey(Serialization.ARAnimationKeyPointData key, bool start)
      {
        if (!model.IsHiddenOutsideAnimationRange)
        {
          return;
        }

        timeData.Add(new ARObjectTimeTransformData
        {
          Frame          = Mathf.Clamp(key.Frame + (start ? -0.1f : 0.1f), 0, videoSync.LastVideoFrame),
          Distance       = videoSync.GetDistanceForVideoFrame(key.Frame) + key.Distance - startDistance,
          
          // Move model somewere down to hide it while animation is not playing.
          PositionOffset = new VectorData(new Vector3(key.PositionOffset.x, -10000_000_000, key.PositionOffset.z)),
          RotationOffset = key.RotationOffset,   
          Scale          = key.Scale           
        });
      }
      
      AddHidingKey(animationKeys.First(), true);
      foreach (var key in animationKeys)
      {
        timeData.Add(new ARObjectTimeTransformData
        {
          Frame          = key.Frame,
          Distance       = videoSync.GetDistanceForVideoFrame(key.Frame) + key.Distance - startDistance,
          PositionOffset = key.PositionOffset,
          RotationOffset = key.RotationOffset,
          Scale          = key.Scale
        });
      }
      AddHidingKey(animationKeys.Last(), false);
      return timeData.ToArray();
    }

    private static ARLightingData CreateLighting(Serialization.ARLightingKeyPointData kp)
    {
      return new ARLightingData
      {
        Intensity = kp.Intensity,
        ShadowStrength = kp.ShadowStrength,
        Temperature = kp.Temperature,
        Ambient = kp.Ambient
      };
    }

    /// <summary>
    /// Only models with an in-ride message are used. Messages with empty text or a duration of zero
    /// or less are logged and skipped. The rest are sorted by model frame, and OrderBy keeps the
    /// model order for equal frames.
    /// </summary>
    private static ARInRideMessageData[] CreateInRideMessages(Serialization.ARSceneData sceneData)
    {
      var messages = new List<ARInRideMessageData>();
      foreach (var model in sceneData.Models)
      {
        var inRideMessage = model.InRideMessage;
        if (inRideMessage == null)
          continue;
        if (inRideMessage.Text.IsNullOrEmpty() || inRideMessage.Duration <= 0)
        {
          Log.Warn($"Invalid in-ride message for model {model.Name}.");
          continue;
        }
        messages.Add(new ARInRideMessageData
        {
          Frame    = model.Frame,
          Text     = inRideMessage.Text,
          Duration = inRideMessage.Duration
        });
      }
      return messages.OrderBy(m => m.Frame).ToArray();
    }
  }
}
