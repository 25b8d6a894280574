using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// Reads the terrain chunk meshes of a route and their textures (`&lt;chunk&gt;_tex`). The chunk mesh format is not part of
    /// the scripts: a chunk is read as a Wavefront OBJ mesh when it is one, else it becomes a blank placeholder mesh; its texture is read when it is an image.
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
            ReadObjMesh(filePath, prefab.GetComponent<MeshFilter>().sharedMesh);
            return asPrefab ? prefab : Object.Instantiate(prefab);
        }

        // The vertices and triangles of a Wavefront OBJ text ("v x y z", "f a b c", 1-based), as the server stand-in writes
        // its ground strips; other files keep the blank mesh.
        private static void ReadObjMesh(string filePath, Mesh mesh)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var line in File.ReadLines(filePath))
            {
                var parts = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4 && parts[0] == "v")
                {
                    vertices.Add(new Vector3(ParseFloat(parts[1]), ParseFloat(parts[2]), ParseFloat(parts[3])));
                }
                else if (parts.Length == 4 && parts[0] == "f")
                {
                    triangles.AddRange(parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture) - 1));
                }
                else if (line.Length > 0 && line[0] != '#' && parts.Length > 0 && parts[0] != "vn" && parts[0] != "vt")
                {
                    return;
                }
            }

            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
        }

        private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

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
