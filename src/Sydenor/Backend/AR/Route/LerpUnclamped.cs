/*
 * Computes a + (b - a) * t for floats and for each component of 2D and 3D vectors; the vector
 * versions reuse the float formula.
 */
using UnityEngine;

namespace Sydenor.Backend.AR.Route
{
    /// <summary>
    /// Linear interpolation that also extrapolates (t outside 0..1).
    /// </summary>
    public static class LerpUnclamped
    {
        /// <summary>
        /// Example: a = 2, b = 4, t = 1.5 gives 2 + 2 * 1.5 = 5, which lies beyond b.
        /// </summary>
        public static float LerpF(float a, float b, float t) => a + (b - a) * t;

        public static Vector2 LerpV2(Vector2 a, Vector2 b, float t) => new Vector2(LerpF(a.x, b.x, t), LerpF(a.y, b.y, t));

        public static Vector3 LerpV3(Vector3 a, Vector3 b, float t) => new Vector3(LerpF(a.x, b.x, t), LerpF(a.y, b.y, t), LerpF(a.z, b.z, t));
    }
}
