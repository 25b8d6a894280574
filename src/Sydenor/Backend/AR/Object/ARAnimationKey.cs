/*
 * Holds one animation key of a placed model and converts it from and to ARAnimationKeyPointData.
 * Keys read from data or built with explicit offsets get a new Guid; only the frame, distance and
 * guid constructor can keep an existing one. Offsets missing in the data fall back to zero
 * position, identity rotation and unit scale.
 */
using System;
using Sydenor.Backend.AR.Serialization;
using SydenorLib.AR;
using UnityEngine;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// One key of a model animation: at video frame Frame the model stands Distance metres ahead of the camera with these offsets.
    /// A value (struct): the animation editor changes a copy and stores it back.
    /// </summary>
    public struct ARAnimationKey
    {
        public ARAnimationKey(ARAnimationKeyPointData data)
            : this(data.Frame, data.Distance, (Guid?)null)
        {
            // The chained constructor has already set the defaults; these lines overwrite them
            // with the data where present.
            PositionOffset = data.PositionOffset?.ToUnityVector() ?? Vector3.zero;
            // The data holds rotation as Euler angles in degrees. Serialize converts back with
            // eulerAngles, which can give different but equivalent angles.
            RotationOffset = data.RotationOffset != null ? Quaternion.Euler(data.RotationOffset.ToUnityVector()) : Quaternion.identity;
            Scale = data.Scale?.ToUnityVector() ?? Vector3.one;
        }

        public ARAnimationKey(float frame, float distance, Guid? guid)
        {
            Frame = frame;
            Distance = distance;
            // Passing null gives a fresh id.
            Guid = guid ?? Guid.NewGuid();
            PositionOffset = Vector3.zero;
            RotationOffset = Quaternion.identity;
            Scale = Vector3.one;
        }

        public ARAnimationKey(float frame, float distance, Vector3 positionOffset, Quaternion rotationOffset, Vector3 scale)
            : this(frame, distance, (Guid?)null)
        {
            PositionOffset = positionOffset;
            RotationOffset = rotationOffset;
            Scale = scale;
        }

        public float Frame { get; set; }
        public float Distance { get; set; }
        /// <summary>
        /// Serialize does not write the Guid, so a key read back from data gets a new one.
        /// </summary>
        public Guid Guid { get; }
        public Vector3 PositionOffset { get; set; }
        public Quaternion RotationOffset { get; set; }
        public Vector3 Scale { get; set; }

        public ARAnimationKeyPointData Serialize()
        {
            return new ARAnimationKeyPointData
            {
                Frame = Frame,
                Distance = Distance,
                PositionOffset = new VectorData(PositionOffset),
                RotationOffset = new VectorData(RotationOffset.eulerAngles),
                Scale = new VectorData(Scale),
            };
        }
    }
}
