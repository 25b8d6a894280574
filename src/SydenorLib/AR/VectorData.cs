using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// Serializable 3D vector (position, Euler rotation or scale), written as {"x":…,"y":…,"z":…}.
    /// </summary>
    public class VectorData
    {
        public float x { get; set; }

        public float y { get; set; }

        public float z { get; set; }

        public VectorData()
        {
        }

        public VectorData(Vector3 vector)
        {
            x = vector.x;
            y = vector.y;
            z = vector.z;
        }

        public Vector3 ToUnityVector()
        {
            return new Vector3(x, y, z);
        }
    }
}
