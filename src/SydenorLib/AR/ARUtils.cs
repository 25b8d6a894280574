using UnityEngine;

namespace SydenorLib.AR
{
    public static class ARUtils
    {
        /// <summary>
        /// The layer of AR models: the AR camera and light cull layers 9 (terrain chunks) and 11 (models).
        /// </summary>
        public const int ARModelLayer = 11;

        public static void SetARModelLayer(this GameObject gameObject, bool recursive = true)
        {
            SetLayer(ARModelLayer, gameObject, recursive);
        }

        public static void SetLayer(int layer, GameObject gameObject, bool recursive)
        {
            if (gameObject == null)
            {
                return;
            }

            gameObject.layer = layer;
            if (!recursive)
            {
                return;
            }

            Transform transform = gameObject.transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                SetLayer(layer, transform.GetChild(i).gameObject, true);
            }
        }
    }
}
