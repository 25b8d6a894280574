// Part of the stand-in for the Unity engine (UnityEngine.dll), because Unity cannot run here.
// Engine services: Application, Debug, Input, Screen, Cursor, clipboard, PlayerPrefs, SystemInfo,
// Resources, Physics (rays hit mesh colliders only) and the attributes src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        tvOS = 31
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public delegate void LowMemoryCallback();

        internal static volatile bool quitRequested;

        public static event LogCallback logMessageReceivedThreaded;
        public static event LowMemoryCallback lowMemory;

        // The program only knows Windows and macOS; elsewhere the stand-in reports a Windows player. The host may change it.
        public static RuntimePlatform platform { get; set; } =
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.WindowsPlayer;

        /// <summary>
        /// Always reports a local network connection; Unity reports the device's actual state.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        // Settable by the host (Unity fixes these per build).
        public static string streamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sydenor");
        public static string version { get; set; } = "1.0.0";

        public static int ExitCode { get; private set; }

        /// <summary>
        /// Only writes the URL to stderr; Unity opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.Error.WriteLine("[Application.OpenURL] " + url);
        }

        public static void Quit() => Quit(0);

        /// <summary>
        /// Records the code and sets quitRequested but stops nothing here, unlike Unity, which ends
        /// the player.
        /// </summary>
        public static void Quit(int exitCode)
        {
            ExitCode = exitCode;
            quitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        internal static void RaiseLowMemory() => lowMemory?.Invoke();
    }

    // Unity's logger, written to stderr. (No ILogger/ILogHandler/unityLogger: src/ means NLog's ILogger.)
    public static class Debug
    {
        /// <summary>
        /// Always false; in Unity it is true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        private static void Write(LogType type, string text, string stackTrace)
        {
            Console.Error.WriteLine("[Unity " + type + "] " + text);
            Application.RaiseLog(text, stackTrace, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", Environment.StackTrace);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", Environment.StackTrace);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", Environment.StackTrace);

        public static void LogException(Exception exception) =>
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace, exception.StackTrace ?? "");

        /// <summary>
        /// Draws nothing; Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        DoubleQuote = 34,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Underscore = 95,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        RightApple = 309,
        LeftCommand = 310,
        LeftApple = 310
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1
    }

    // The IMGUI event that a UI Toolkit pointer event can be made from.
    public class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
    }

    // Legacy input, fed by the host through EngineHost.SetKey/SetMouse.
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static readonly bool[] MouseHeld = new bool[3];
        private static readonly bool[] MouseDown = new bool[3];
        private static readonly bool[] MouseUp = new bool[3];

        public static Vector3 mousePosition { get; private set; }
        /// <summary>
        /// Always zero and always true, since SetMouse takes no scroll input; Unity reports the
        /// wheel's movement this frame.
        /// </summary>
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool mousePresent => true;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && MouseHeld[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && MouseDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && MouseUp[button];

        internal static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key))
            {
                Down.Add(key);
            }
            else if (!down && Held.Remove(key))
            {
                Up.Add(key);
            }
        }

        internal static void SetMouse(Vector3 position, int button, bool down)
        {
            mousePosition = position;
            if (button < 0 || button > 2 || MouseHeld[button] == down)
            {
                return;
            }

            MouseHeld[button] = down;
            (down ? MouseDown : MouseUp)[button] = true;
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            Array.Clear(MouseDown, 0, 3);
            Array.Clear(MouseUp, 0, 3);
        }
    }

    public sealed class Screen
    {
        /// <summary>
        /// A fixed 1920x1080 whatever the window is, and Camera.ViewportPointToRay takes its aspect
        /// from these when no target texture is set.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Only an in-memory string that starts empty; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    // Kept in memory and in PlayerPrefs.json under Application.persistentDataPath.
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }

                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static string GetString(string key) => Values.TryGetValue(key, out var v) ? v : "";
        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed text, as are the graphics device name and vendor below; Unity reports the real
        /// hardware.
        /// </summary>
        public static string deviceModel => "Stand-in PC";
        public static string deviceName => Environment.MachineName;
        /// <summary>
        /// A hash of the machine and user names, so it stays the same for one user on one machine;
        /// Unity derives it from the device's hardware.
        /// </summary>
        public static string deviceUniqueIdentifier =>
            new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName))).ToString("N");
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "None";
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture + " x" + Environment.ProcessorCount;
    }

    // The stand-in never crashes natively, so there is never a report.
    public sealed class CrashReport
    {
        public string text;
        public DateTime time;

        public static CrashReport lastReport => null;

        public static void RemoveAll()
        {
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
            bytes = System.Text.Encoding.UTF8.GetBytes(text);
        }

        internal TextAsset(byte[] data)
        {
            bytes = data;
            text = System.Text.Encoding.UTF8.GetString(data);
        }

        public string text { get; }
        public byte[] bytes { get; }
    }

    // Assets are files under RootPath, or whatever the host and the UI Toolkit side register.
    public static class Resources
    {
        private static readonly List<KeyValuePair<Type, Func<string, Object>>> Loaders = new List<KeyValuePair<Type, Func<string, Object>>>();
        private static readonly Dictionary<(Type, string), Object> Cache = new Dictionary<(Type, string), Object>();

        // The folder that stands for the project's Resources folders (set by the host).
        public static string RootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        // Last-resort hook: (requested type, path) -> asset or null. Tried after the registered loaders.
        public static Func<Type, string, Object> Loader { get; set; }

        // A loader for assets of this type (and its subtypes); it returns null when it has nothing for a path.
        public static void RegisterLoader(Type type, Func<string, Object> loader)
        {
            Loaders.Insert(0, new KeyValuePair<Type, Func<string, Object>>(type, loader));
        }

        // Makes Load<T>(path) return this asset.
        public static void Register(string path, Object asset)
        {
            Cache[(asset.GetType(), Normalize(path))] = asset;
        }

        // A prefab: a GameObject outside the scene that receives no messages (nor do its children and
        // components) until it is Instantiated; registered under path for Load<GameObject>.
        public static GameObject CreatePrefab(string path)
        {
            var go = new GameObject(Path.GetFileName(Normalize(path))) { isAsset = true };
            Register(path, go);
            return go;
        }

        private static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            path = Normalize(path);
            var cached = Cache.FirstOrDefault(p => p.Key.Item2 == path && type.IsAssignableFrom(p.Key.Item1) && p.Value).Value;
            if (cached != null)
            {
                return cached;
            }

            Object asset = null;
            foreach (var loader in Loaders.Where(l => l.Key == type).Concat(Loaders.Where(l => l.Key != type && type.IsAssignableFrom(l.Key))))
            {
                asset = loader.Value(path);
                if (asset != null)
                {
                    break;
                }
            }

            asset = asset ?? Loader?.Invoke(type, path) ?? LoadBuiltIn(path, type);
            if (asset != null)
            {
                asset.name = Path.GetFileName(path);
                Cache[(asset.GetType(), path)] = asset;
            }

            return asset;
        }

        private static Object LoadBuiltIn(string path, Type type)
        {
            string file = FindFile(path);
            if (type == typeof(TextAsset))
            {
                return file != null ? new TextAsset(File.ReadAllBytes(file)) : null;
            }

            if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                // A 2x2 grey texture is returned even when no file is found, and a material and a
                // prefab are returned below for any path; Unity returns null when a path holds no
                // asset.
                var texture = new Texture2D(2, 2);
                if (file != null)
                {
                    texture.LoadImage(File.ReadAllBytes(file));
                }

                return texture;
            }

            if (type == typeof(Material))
            {
                return new Material(Shader.Find("Standard"));
            }

            if (type == typeof(GameObject))
            {
                return CreatePrefab(path);
            }

            return null;
        }

        private static string FindFile(string path)
        {
            string full = Path.Combine(RootPath, path);
            if (File.Exists(full))
            {
                return full;
            }

            string dir = Path.GetDirectoryName(full);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(full) + ".*").OrderBy(f => f).FirstOrDefault() : null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjects<T>(true).ToArray();

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Completes at once and frees nothing.
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    // Nothing is simulated: rays are cast against the triangles of mesh colliders; other collider shapes are not hit.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        // Ray against the triangles of the enabled mesh colliders of active objects on the mask's layers (a collider without
        // sharedMesh uses its MeshFilter's mesh, as Unity assigns it on AddComponent); other collider shapes are not hit.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        // Every hit collider once, at its nearest triangle, nearest first.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var go in Lifecycle.GameObjects.ToList())
            {
                if (go.destroyed || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }

                foreach (var collider in go.ComponentList.OfType<MeshCollider>().Where(c => !c.destroyed && c.enabled))
                {
                    var mesh = collider.sharedMesh ?? go.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh != null && HitMesh(ray, mesh, go.transform, maxDistance, out var hit))
                    {
                        hit.collider = collider;
                        hits.Add(hit);
                    }
                }
            }

            return hits.OrderBy(h => h.distance).ToArray();
        }

        // Moller-Trumbore on every triangle, both faces.
        private static bool HitMesh(Ray ray, Mesh mesh, Transform t, float maxDistance, out RaycastHit best)
        {
            best = default;
            best.distance = float.MaxValue;
            var v = mesh.vertices.Select(p => t.position + t.rotation * Vector3.Scale(t.lossyScale, p)).ToArray();
            var tris = mesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                var p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-8f)
                {
                    continue;
                }

                var s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                var q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det;
                float d = Vector3.Dot(e2, q) / det;
                if (u < 0 || w < 0 || u + w > 1 || d < 0 || d > maxDistance || d >= best.distance)
                {
                    continue;
                }

                var normal = Vector3.Cross(e1, e2).normalized;
                best.point = ray.origin + ray.direction * d;
                best.normal = Vector3.Dot(normal, ray.direction) > 0 ? -normal : normal;
                best.distance = d;
                best.triangleIndex = i / 3;
                best.barycentricCoordinate = new Vector3(1 - u - w, u, w);
            }

            return best.distance < float.MaxValue;
        }
    }

    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; } = 1f;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public abstract class PropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}
