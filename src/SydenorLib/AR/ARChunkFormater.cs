using System.IO;
using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// Reads the terrain chunk meshes of a route and their textures (`&lt;chunk&gt;_tex`). The chunk mesh format is not part of
    /// the scripts: a chunk becomes a blank placeholder mesh; its texture is read when it is an image.
    /// </summary>
    public static class ARChunkFormater
    {
        public static GameObject LoadChunk(string filePath, bool asPrefab)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            var prefab = ARCustomModelLoader.CreatePlaceholder(filePath);
            return asPrefab ? prefab : Object.Instantiate(prefab);
        }

        public static Texture2D LoadChunkTexture(string filePath, out Vector2[] uvs)
        {
            uvs = new Vector2[0];
            var texture = new Texture2D(2, 2);
            var texturePath = filePath + "_tex";
            if (File.Exists(texturePath))
            {
                texture.LoadImage(File.ReadAllBytes(texturePath));
            }
            return texture;
        }
    }
}
