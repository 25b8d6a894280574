using UnityEngine;

namespace SydenorLib.Utils
{
    public static class UIUtils
    {
        /// <summary>
        /// A texture decoded from PNG or JPG data, or null when there is no data or it is not an image.
        /// </summary>
        public static Texture2D CreateTexture(byte[] data, bool mipChain)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain);
            if (texture.LoadImage(data))
            {
                return texture;
            }

            UtilsLog.Logger?.Warn("Image data of {Length} bytes could not be decoded", data.Length);
            Object.Destroy(texture);
            return null;
        }
    }
}
