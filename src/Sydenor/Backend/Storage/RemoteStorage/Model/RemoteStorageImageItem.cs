/*
 * Holds an image as PNG bytes plus its size, and can rebuild a Unity texture from them.
 */
using UnityEngine;

namespace Sydenor.Backend.Storage.RemoteStorage.Model
{
    public class RemoteStorageImageItem
    {
        public RemoteStorageImageItem(Texture2D image)
        {
            // The texture is encoded once, here, so later changes to it don't reach this item.
            Binary = image.EncodeToPNG();
            Width = image.width;
            Height = image.height;
        }

        public byte[] Binary { get; }

        public int Width { get; }

        public int Height { get; }

        public Texture2D CreateTexture2D()
        {
            var texture = new Texture2D(Width, Height);
            if (!texture.LoadImage(Binary))
            {
                // Returns null instead of a texture when the bytes cannot be decoded.
                return null;
            }

            return texture;
        }
    }
}
