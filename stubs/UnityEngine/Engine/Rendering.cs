// Part of the stand-in for the Unity engine (UnityEngine.dll), because Unity cannot run here.
// Textures, materials, meshes, renderers, cameras, lights, colliders and IMGUI: data holders that keep
// what is set; nothing is drawn. Textures keep real pixels and encode to PNG/TGA.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// Always true here; in Unity it is false for textures imported without Read/Write enabled.
        /// </summary>
        public virtual bool isReadable => true;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        internal Color32[] pixels;
        internal byte[] loadedFile;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mip chain are ignored and pixels are always kept as Color32, unlike
        /// Unity, which allocates the texture in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        // A new texture in Unity is grey until pixels are set.
        internal void Resize(int w, int h)
        {
            base.width = w;
            base.height = h;
            pixels = new Color32[w * h];
            Array.Fill(pixels, new Color32(205, 205, 205, 255));
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                }

                return white;
            }
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < pixels.Length && i < colors.Length; i++)
            {
                pixels[i] = colors[i];
            }

            loadedFile = null;
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        // Unity leaves the contents undefined; here they become the grey of a new texture.
        public bool Reinitialize(int width, int height)
        {
            Resize(width, height);
            loadedFile = null;
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
            loadedFile = null;
        }

        // Nothing is rendered, so the pixels read back are transparent black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && y + destY < height; y++)
            {
                for (int x = 0; x < (int)source.width && x + destX < width; x++)
                {
                    pixels[(y + destY) * width + x + destX] = new Color32(0, 0, 0, 0);
                }
            }

            loadedFile = null;
        }

        /// <summary>
        /// Does nothing here, because the Set and Read methods already write the pixel array; in
        /// Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, 1)
        {
        }

        /// <summary>
        /// Only the size is kept. Depth, format and mipCount are ignored, and no buffer is
        /// allocated.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, int mipCount)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }

        /// <summary>
        /// Always reports success without creating anything, and Release likewise frees nothing.
        /// </summary>
        public bool Create()
        {
            return true;
        }

        public void Release()
        {
        }
    }

    // PNG and TGA are written for real (JPG is written as PNG: there is no JPEG encoder here);
    // LoadImage reads the size from a PNG or JPEG header and keeps the file.
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }

            int w = 0, h = 0;
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                w = BigEndian(data, 16);
                h = BigEndian(data, 20);
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF)
                    {
                        i++;
                        continue;
                    }

                    byte marker = data[i + 1];
                    int length = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (data[i + 5] << 8) | data[i + 6];
                        w = (data[i + 7] << 8) | data[i + 8];
                        break;
                    }

                    i += 2 + length;
                }
            }

            if (w <= 0 || h <= 0)
            {
                return false;
            }

            // The image is not decoded. The pixels become the grey of a new texture at the file's
            // size, unlike Unity, which decodes them, so only EncodeToPNG of a loaded PNG gives
            // the image back.
            tex.Resize(w, h);
            tex.loadedFile = data;
            return true;
        }

        private static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => EncodeToPNG(tex);

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex.loadedFile != null && tex.loadedFile[0] == 0x89)
            {
                return tex.loadedFile;
            }

            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++)
                {
                    var p = tex.pixels[y * tex.width + x];
                    raw.Write(new[] { p.r, p.g, p.b, p.a }, 0, 4);
                }
            }

            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                raw.Position = 0;
                raw.CopyTo(z);
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new byte[13];
            WriteBigEndian(header, 0, tex.width);
            WriteBigEndian(header, 4, tex.height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static byte[] EncodeToTGA(this Texture2D tex)
        {
            var tga = new byte[18 + tex.pixels.Length * 4];
            tga[2] = 2;
            tga[12] = (byte)tex.width;
            tga[13] = (byte)(tex.width >> 8);
            tga[14] = (byte)tex.height;
            tga[15] = (byte)(tex.height >> 8);
            tga[16] = 32;
            tga[17] = 8;
            for (int i = 0; i < tex.pixels.Length; i++)
            {
                var p = tex.pixels[i];
                tga[18 + i * 4] = p.b;
                tga[19 + i * 4] = p.g;
                tga[20 + i * 4] = p.r;
                tga[21 + i * 4] = p.a;
            }

            return tga;
        }

        private static void WriteBigEndian(byte[] d, int i, int v)
        {
            d[i] = (byte)(v >> 24);
            d[i + 1] = (byte)(v >> 16);
            d[i + 2] = (byte)(v >> 8);
            d[i + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var buffer = new byte[12 + data.Length];
            WriteBigEndian(buffer, 0, data.Length);
            for (int i = 0; i < 4; i++)
            {
                buffer[4 + i] = (byte)type[i];
            }

            Array.Copy(data, 0, buffer, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= buffer[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }

            WriteBigEndian(buffer, 8 + data.Length, (int)~crc);
            s.Write(buffer, 0, buffer.Length);
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader with that name and never null, unlike Unity, which returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        // Instantiate(material) gets its own property tables.
        internal void Unshare()
        {
            properties = new Dictionary<string, object>(properties);
            keywords = new HashSet<string>(keywords);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// This is a plain property, not tied to SetColor, so SetColor("_Color", ...) leaves it
        /// unchanged; in Unity, color reads and writes the material's main color property.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get; set; }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetFloat(int nameID, float value) => properties["#" + nameID] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
    }

    public enum MeshTopology
    {
        Triangles = 0,
        Lines = 3
    }

    public class Mesh : Object
    {
        private readonly Dictionary<int, int[]> indices = new Dictionary<int, int[]>();
        private Vector3[] m_Vertices = new Vector3[0];

        public IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; private set; } = new Color[0];
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => m_Vertices;
            set
            {
                m_Vertices = value ?? new Vector3[0];
                RecalculateBounds();
            }
        }

        private void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices)
            {
                b.Encapsulate(new Bounds(v, Vector3.zero));
            }

            bounds = b;
        }

        public void SetColors(Color[] inColors) => colors = inColors;

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            this.indices[submesh] = indices;
            if (topology == MeshTopology.Triangles && submesh == 0)
            {
                triangles = indices;
            }
        }

        public void UploadMeshData(bool markNoLongerReadable)
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }

        /// <summary>
        /// mesh and sharedMesh are the same object here; in Unity, reading mesh gives the filter
        /// its own copy of a shared mesh.
        /// </summary>
        public Mesh sharedMesh
        {
            get => mesh;
            set => mesh = value;
        }
    }

    // Per-renderer property values over the shared materials.
    public class MaterialPropertyBlock
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => properties[name] = value;

        internal void CopyFrom(MaterialPropertyBlock other) =>
            properties = other == null ? new Dictionary<string, object>() : new Dictionary<string, object>(other.properties);
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private MaterialPropertyBlock m_PropertyBlock;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value ?? new Material[0];
        }

        /// <summary>
        /// Like material below, this returns the shared materials; Unity instead gives the renderer
        /// its own copies on first access.
        /// </summary>
        public Material[] materials
        {
            get => sharedMaterials;
            set => sharedMaterials = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value };
        }

        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_PropertyBlock);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_PropertyBlock = new MaterialPropertyBlock();
            m_PropertyBlock.CopyFrom(properties);
        }

        // World bounds of the mesh on this object (its transform's position and scale).
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh != null ? mesh.bounds : default;
                // The size is only scaled, not rotated, so a rotated object's box keeps its local
                // extents; Unity's world box grows to enclose the rotated mesh.
                return new Bounds(transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, local.center),
                    Vector3.Scale(transform.lossyScale, local.size));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    // Nothing is heard.
    public class AudioSource : Behaviour
    {
        public void Play()
        {
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        // A ray through a viewport point (0..1 from the bottom left) of a camera with this transform.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float aspect = targetTexture != null && targetTexture.height > 0
                ? (float)targetTexture.width / targetTexture.height
                : (float)Screen.width / Screen.height;
            float sx = pos.x * 2f - 1f, sy = pos.y * 2f - 1f;
            var rot = transform.rotation;
            if (orthographic)
            {
                var origin = transform.position + rot * new Vector3(sx * orthographicSize * aspect, sy * orthographicSize, 0);
                return new Ray(origin, rot * Vector3.forward);
            }

            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Ray(transform.position, rot * new Vector3(sx * t * aspect, sy * t, 1f));
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public class AudioListener : Behaviour
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    // IMGUI (the debug overlay): calls are accepted, nothing is drawn.
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public sealed class GUILayoutOption
    {
        internal readonly float Width;

        internal GUILayoutOption(float width)
        {
            Width = width;
        }
    }

    public class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public class GUILayout
    {
        private static List<string> frameLabels = new List<string>();

        // The labels the last OnGUI pass laid out (nothing is drawn); the host shows them.
        public static IReadOnlyList<string> Labels { get; private set; } = new List<string>();

        internal static void EndFrame()
        {
            Labels = frameLabels;
            frameLabels = new List<string>();
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            frameLabels.Add(text);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
