/*
 * Plain mutable holder of a 2D vector's two components, convertible to and from Unity's Vector2;
 * the parameterless constructor lets a serializer create it and then fill x and y.
 */
using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// Serializable 2D vector, written as {"x":…,"y":…}.
    /// </summary>
    public class Vector2Data
    {
        public float x { get; set; }

        public float y { get; set; }

        public Vector2Data()
        {
        }

        public Vector2Data(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public Vector2Data(Vector2 vector) : this(vector.x, vector.y)
        {
        }

        public Vector2 ToUnityVector()
        {
            return new Vector2(x, y);
        }
    }
}
