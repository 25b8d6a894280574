// Stands in for the Unity host (the player), because Unity cannot run here: it loads the scene (builds the
// GameObjects and serialized fields the scene and the screen prefabs hold, by type name through reflection, as
// Unity's loader does), runs the frame loop at about 60 frames a second, and is the keyboard, mouse and screen
// through typed commands, one a line from stdin or --script FILE (see README / DESIGN.md "The Player's commands").
// Usage: Player [--data DIR] [--resources DIR] [--script FILE]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;
using TMPro;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

namespace Sydenor.Player
{
    public static class Program
    {
        /// <summary>
        /// Frames are paced to a fixed 60 a second here, whereas Unity's player paces them by
        /// QualitySettings.vSyncCount or Application.targetFrameRate.
        /// </summary>
        private const double FrameSeconds = 1.0 / 60.0;
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double nextFrame;
        private static Assembly program;
        private static bool failed;

        public static int Main(string[] args)
        {
            string data = null, resources = null, script = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--data": data = value; i++; break;
                    case "--resources": resources = value; i++; break;
                    case "--script": script = value; i++; break;
                    default:
                        Console.Error.WriteLine("usage: Player [--data DIR] [--resources DIR] [--script FILE]");
                        return 2;
                }
            }

            if (data != null)
            {
                // BuildConfig.ApplicationDataPath (sydenor.ini, projects, PlayerPrefs) is persistentDataPath.
                Application.persistentDataPath = Path.GetFullPath(data);
                Directory.CreateDirectory(Application.persistentDataPath);
            }
            Resources.RootPath = Path.GetFullPath(resources ?? FindResources());
            // The shipped settings (sydenor.ini) sit beside Resources, as Unity's StreamingAssets.
            Application.streamingAssetsPath = Path.Combine(Path.GetDirectoryName(Resources.RootPath), "StreamingAssets");
            UIElementsHost.Init();
            var otherLoader = Resources.Loader;
            Resources.Loader = (type, path) => LoadScriptableObject(type, path) ?? otherLoader?.Invoke(type, path);
            program = Assembly.Load("Sydenor");

            EngineHost.Init();
            LoadScene();

            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                using (var input = script != null ? new StreamReader(script) : Console.In)
                {
                    string line;
                    while ((line = input.ReadLine()) != null)
                    {
                        commands.Add(line);
                    }
                }
                commands.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (!EngineHost.QuitRequested)
            {
                Frame();
                if (commands.TryTake(out var line))
                {
                    if (!Run(line.Trim()))
                    {
                        break;
                    }
                }
                else if (commands.IsCompleted)
                {
                    break;
                }
            }

            // Quitting unloads the scene, as Unity does: OnDisable/OnDestroy run (the AR editor saves its scene there).
            sceneRoots.ForEach(Object.Destroy);
            Frame();
            NLog.LogManager.Shutdown();
            return failed ? 1 : Application.ExitCode;
        }

        // src/Resources beside the solution file, found by walking up from the binary, then from the working folder.
        private static string FindResources()
        {
            foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "Sydenor.sln")))
                    {
                        return Path.Combine(dir.FullName, "src", "Resources");
                    }
                }
            }
            return Resources.RootPath;
        }

        // A ScriptableObject asset is Resources/<path>.json, its serialized fields by name, as Unity's loader fills them.
        private static Object LoadScriptableObject(Type type, string path)
        {
            var file = Path.Combine(Resources.RootPath, path + ".json");
            if (!typeof(ScriptableObject).IsAssignableFrom(type) || !File.Exists(file))
            {
                return null;
            }
            var asset = ScriptableObject.CreateInstance(type);
            using (var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file)))
            {
                return (Object)FromJson(json.RootElement, type, asset);
            }
        }

        private static object FromJson(System.Text.Json.JsonElement json, Type type, object target = null)
        {
            var text = json.ValueKind == System.Text.Json.JsonValueKind.String ? json.GetString() : json.GetRawText();
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type == typeof(string) || type.IsPrimitive)
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            var itemType = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (itemType != null)
            {
                var items = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                foreach (var item in json.EnumerateArray())
                {
                    items.Add(FromJson(item, itemType));
                }
                if (!type.IsArray)
                {
                    return items;
                }
                var array = Array.CreateInstance(itemType, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            // A nested object is built and filled for any class here, also one without
            // [Serializable], which Unity's serializer would leave unfilled.
            target = target ?? Activator.CreateInstance(type, true);
            foreach (var property in json.EnumerateObject())
            {
                // Any public field named in the JSON is set, even one marked [NonSerialized],
                // which Unity's serializer leaves alone; a name with no matching field gives a
                // warning here, where Unity skips it without a word.
                var field = Ancestors(type).Select(t => t.GetField(property.Name, AllInstance))
                    .FirstOrDefault(f => f != null && (f.IsPublic || f.IsDefined(typeof(SerializeField))));
                if (field == null)
                {
                    Warn(type.Name + "." + property.Name + ": no such serialized field");
                    continue;
                }
                field.SetValue(target, FromJson(property.Value, field.FieldType));
            }
            return target;
        }

        private static IEnumerable<Type> Ancestors(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                yield return t;
            }
        }

        // ---- the scene (ui-map.md §1.1) ----

        private static void Warn(string text)
        {
            Console.Error.WriteLine("player: " + text);
        }

        private static Type ProgramType(string fullName)
        {
            var type = program.GetType(fullName);
            if (type == null)
            {
                Warn(fullName + " is not in the build yet: skipped");
            }
            return type;
        }

        private static void SetField(object target, string name, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var field = t.GetField(name, AllInstance);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
            }
            Warn(target.GetType().Name + "." + name + ": no such field");
        }

        private static VisualTreeAsset View(string name)
        {
            return Resources.Load<VisualTreeAsset>("Views/" + name);
        }

        // A scene object: created inactive so that Awake runs only after its serialized fields are set.
        private static GameObject SceneObject(string name, List<GameObject> scene, string typeName = null, Action<Component> setFields = null)
        {
            var type = typeName != null ? ProgramType(typeName) : null;
            if (typeName != null && type == null)
            {
                return null;
            }
            var go = new GameObject(name);
            go.SetActive(false);
            if (type != null)
            {
                var component = go.AddComponent(type);
                setFields?.Invoke(component);
            }
            scene.Add(go);
            return go;
        }

        private static readonly List<GameObject> sceneRoots = new List<GameObject>();

        private static void LoadScene()
        {
            var scene = sceneRoots;

            SceneObject("UIManager", scene, "Sydenor.UI.UIManager", c =>
            {
                // UIManager gets empty PanelSettings and theme style sheets made in code, not the
                // configured assets a Unity scene would reference.
                SetField(c, "panelSettings", ScriptableObject.CreateInstance<PanelSettings>());
                SetField(c, "winStyles", ScriptableObject.CreateInstance<ThemeStyleSheet>());
                SetField(c, "macStyles", ScriptableObject.CreateInstance<ThemeStyleSheet>());
            });

            var prefabs = ScreenPrefabs();
            SceneObject("ScreensManager", scene, "Sydenor.UI.Screens.ScreensManager", c =>
            {
                if (prefabs != null)
                {
                    SetField(c, "screenPrefabs", prefabs);
                }
                SetField(c, "modalBackgroundAsset", View("ModalBackground"));
                SetField(c, "fullScreenLoadingAsset", View("FullScreenLoading"));
                SetField(c, "basicDialogAsset", View("BasicDialog"));
                SetField(c, "adminPanelAsset", View("AdminPanel"));
                SetField(c, "inRideMessageAsset", View("InRideMessage"));
                SetField(c, "segmentTimelineAsset", View("SegmentTimeline"));
            });

            SceneObject("ShortcutController", scene, "Sydenor.UI.Shortcuts.ShortcutController", c =>
            {
                var listType = program.GetType("Sydenor.UI.Shortcuts.ShortcutList");
                var list = listType != null ? Resources.Load("ShortcutList", listType) : null;
                if (list != null)
                {
                    SetField(c, "shortcuts", list);
                }
            });

            ArHelperPrefabs();
            SceneObject("DebugBar", scene, "Sydenor.UI.DebugBar.DebugBar");
            SceneObject("AR", scene);
            // the asset editor's thumbnail stage (AssetEditorScreen finds it by name)
            var atelier = SceneObject("Atelier", scene);
            Child(atelier, "Stage");
            Child(atelier, "AtelierCamera").AddComponent<Camera>();
            var uiControllerHost = SceneObject("UIController", scene);

            var preloader = SceneObject("UIControllerPreloader", scene, "Sydenor.UI.UIControllerPreloader", c =>
            {
                SetField(c, "gameObjectToPlaceUIController", uiControllerHost);
                SetField(c, "skipInEditor", false);
                SetField(c, "background", Child(c.gameObject, "Background").AddComponent<Image>());
                SetField(c, "logo", Child(c.gameObject, "Logo").AddComponent<Image>());
                SetField(c, "text", Child(c.gameObject, "Text").AddComponent<TextMeshProUGUI>());
                SetField(c, "fadeDuration", 0.2f);
                SetField(c, "delay", 0.2f);
                SetField(c, "minimumLogoDelay", 0.2f);
            });

            foreach (var go in scene)
            {
                // Objects are switched on in the order they were added, UIManager first and the
                // preloader last, so their Awake calls follow that order; Unity fixes no order
                // among the objects of a loaded scene.
                go.SetActive(true);
            }
        }

        // The AR helper prefabs ARModelPrefabLoader loads (Resources/Prefabs/…, RRS/…): art in Unity, here a renderer and
        // the child parts the code looks up (lane width Left/Right/CenterHandle, the light direction's ground point first,
        // the visibility value label).
        private static void ArHelperPrefabs()
        {
            var routeMesh = Resources.CreatePrefab("Prefabs/RouteMesh");
            routeMesh.AddComponent<MeshFilter>();
            routeMesh.AddComponent<MeshRenderer>();
            var lane = Resources.CreatePrefab("Prefabs/LaneWidthLimits");
            foreach (var part in new[] { "Left", "Right", "CenterHandle" })
            {
                Child(lane, part).AddComponent<MeshRenderer>();
            }
            var light = Resources.CreatePrefab("Prefabs/LightDirection");
            Child(light, "GroundPoint").AddComponent<MeshRenderer>();
            Child(Resources.CreatePrefab("Prefabs/visibilityValueHelper"), "Value").AddComponent<TextMeshPro>();
            foreach (var path in new[] { "Prefabs/StartLine", "Prefabs/FinishLine", "Prefabs/Split", "Prefabs/LightIntensity",
                         "Prefabs/ShadeLightingInternal", "Prefabs/ShadeLightingStart", "Prefabs/ShadeLightingEnd", "Prefabs/RiderHelper",
                         "Prefabs/editDistanceHelper", "Prefabs/visibilityHelper", "Prefabs/SoundTriggerManipulator",
                         "RRS/pref_rrs_sprint_start", "RRS/pref_rrs_sprint_finish", "RRS/pref_rrs_climb_start",
                         "RRS/pref_rrs_climb_finish", "RRS/pref_rrs_rolling_start", "RRS/pref_rrs_rolling_finish" })
            {
                // the lighting helpers tint their material (_EmissionColor)
                Resources.CreatePrefab(path).AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            }
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }

        // One prefab per non-abstract UIScreen subclass: screenAsset = Views/<Class>.uxml, every other serialized
        // VisualTreeAsset field fooAsset = Views/Foo.uxml, every serialized ScriptableObject field foo = Resources/<Foo>.json.
        private static Array ScreenPrefabs()
        {
            var baseType = ProgramType("Sydenor.UI.Screens.UIScreen");
            if (baseType == null)
            {
                return null;
            }
            Type[] types;
            try
            {
                types = program.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            // The prefab array is ordered by class name here; in Unity it keeps the order the
            // scene serialized.
            var screens = types.Where(t => t != baseType && baseType.IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition)
                .OrderBy(t => t.Name).ToList();
            var prefabs = Array.CreateInstance(baseType, screens.Count);
            for (int i = 0; i < screens.Count; i++)
            {
                var type = screens[i];
                var component = Resources.CreatePrefab("Screens/" + type.Name).AddComponent(type);
                prefabs.SetValue(component, i);
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(AllInstance).Where(f => f.FieldType == typeof(VisualTreeAsset)))
                    {
                        bool serialized = field.IsPublic || field.IsDefined(typeof(SerializeField));
                        if (!serialized || !field.Name.EndsWith("Asset", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        // Views come from a naming rule instead of Unity's serialized references:
                        // screenAsset takes the class's own name, and any other fooAsset drops its
                        // five-letter suffix and capitalises its first letter, so listItemAsset
                        // (13 letters) keeps "istItem" after the first letter and becomes
                        // Views/ListItem.
                        string view = field.Name == "screenAsset"
                            ? type.Name
                            : char.ToUpperInvariant(field.Name[0]) + field.Name.Substring(1, field.Name.Length - 6);
                        var asset = View(view);
                        if (asset == null)
                        {
                            Warn("Views/" + view + ".uxml missing: " + type.Name + "." + field.Name + " stays null");
                        }
                        field.SetValue(component, asset);
                    }
                    // every serialized ScriptableObject field foo (a ColorGradient, a ColorPalette) = Resources/<Foo>.json
                    foreach (var field in t.GetFields(AllInstance).Where(f => typeof(ScriptableObject).IsAssignableFrom(f.FieldType)
                                 && f.FieldType != typeof(VisualTreeAsset) && f.IsDefined(typeof(SerializeField))))
                    {
                        var path = char.ToUpperInvariant(field.Name[0]) + field.Name.Substring(1);
                        var asset = LoadScriptableObject(field.FieldType, path);
                        if (asset == null)
                        {
                            Warn("Resources/" + path + ".json missing: " + type.Name + "." + field.Name + " stays null");
                        }
                        field.SetValue(component, asset);
                    }
                }
            }
            return prefabs;
        }

        // ---- frames ----

        private static void Frame()
        {
            EngineHost.Frame();
            // Unity's measured frame timing is not reproduced: each frame is scheduled 1/60 s
            // after the last slot but never more than one frame behind the clock, so a slow
            // stretch brings no burst of catch-up frames. If the slot was 1.000 s and the clock
            // reads 1.500 s, the next slot becomes max(1.0167, 1.4833) = 1.4833 s, already due, so
            // there is no sleep, and the one after lands near 1.500 s.
            nextFrame = Math.Max(nextFrame + FrameSeconds, Clock.Elapsed.TotalSeconds - FrameSeconds);
            double wait = nextFrame - Clock.Elapsed.TotalSeconds;
            if (wait > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        // Runs frames until the condition holds or the time is up; true if it held.
        private static bool RunFrames(double seconds, Func<bool> until = null)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            while (!EngineHost.QuitRequested)
            {
                if (until != null && until())
                {
                    return true;
                }
                if (Clock.Elapsed.TotalSeconds >= end)
                {
                    return until == null;
                }
                Frame();
            }
            return until == null;
        }

        // ---- the screen ----

        // The panels of the active documents: the top screen, with its dialogs inside it.
        private static IEnumerable<VisualElement> Roots()
        {
            return UIDocument.Active.ToList().Select(d => d.panel?.visualTree).Where(v => v != null).Distinct();
        }

        private static IEnumerable<VisualElement> Visible()
        {
            return Roots().SelectMany(r => r.Query<VisualElement>().Where(e => e != r && UIElementsHost.IsShown(e)).ToList());
        }

        private static string Shown(VisualElement e)
        {
            if (e is TextElement text)
            {
                return text.text;
            }
            var notify = e.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INotifyValueChanged<>));
            object value = notify?.GetProperty("value")?.GetValue(e);
            switch (value)
            {
                case null:
                    return null;
                case bool b:
                    return b ? "true" : "false";
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        private static void Print(VisualElement e, int depth)
        {
            if (!UIElementsHost.IsShown(e))
            {
                return;
            }
            string line = new string(' ', depth * 2) + e.GetType().Name;
            if (!string.IsNullOrEmpty(e.name))
            {
                line += " #" + e.name;
            }
            // The engine's own unity-* classes only repeat the type, except the disabled state.
            foreach (var cls in e.GetClasses().Where(c => !c.StartsWith("unity-", StringComparison.Ordinal) || c == VisualElement.disabledUssClassName))
            {
                line += " ." + cls;
            }
            string shown = Shown(e);
            if (shown != null)
            {
                line += " \"" + shown.Replace("\n", "\\n") + "\"";
            }
            Console.WriteLine(line);
            if (e.GetType().GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INotifyValueChanged<>)) && !(e is TemplateContainer))
            {
                return; // a field's inner parts add nothing to its value
            }
            foreach (var child in e.Children())
            {
                Print(child, depth + 1);
            }
        }

        private static VisualElement Find(string name, string text = null)
        {
            // NAME[N]: the N-th visible element so named (Segments' top boxes repeat their names)
            var nth = System.Text.RegularExpressions.Regex.Match(name, @"^(.+)\[(\d+)\]$");
            if (nth.Success)
            {
                return Visible().Where(e => e.name == nth.Groups[1].Value && (text == null || (Shown(e) ?? "").Contains(text)))
                    .ElementAtOrDefault(int.Parse(nth.Groups[2].Value) - 1);
            }
            // a button without a name (a dialog's) goes by its text
            return Visible().FirstOrDefault(e => e.name == name && (text == null || (Shown(e) ?? "").Contains(text)))
                   ?? (text == null ? Visible().FirstOrDefault(e => e is Button b && string.IsNullOrEmpty(b.name) && b.text == name) : null)
                   // a list item (a ComboBoxList option, say) by the text of its unnamed label
                   ?? (text == null ? Visible().FirstOrDefault(e => e is Label l && string.IsNullOrEmpty(l.name) && l.text == name) : null);
        }

        // ---- commands ----

        // Runs one command; false to stop (quit).
        private static bool Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                return true;
            }
            Console.WriteLine("> " + line);
            var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string arg = parts.Length > 1 ? parts[1] : null;
            string rest = parts.Length > 2 ? parts[2] : null;
            try
            {
                switch (parts[0])
                {
                    case "show":
                        foreach (var root in Roots())
                        {
                            foreach (var child in root.Children())
                            {
                                Print(child, 0);
                            }
                        }
                        // The IMGUI overlay (the debug bar): what the last OnGUI pass laid out.
                        if (GUILayout.Labels.Any(l => l.Length > 0))
                        {
                            Console.WriteLine("IMGUI" + string.Concat(GUILayout.Labels.Where(l => l.Length > 0).Select(l => " \"" + l + "\"")));
                        }
                        break;
                    case "click":
                        // a dialog button's text may have spaces ("MAKE PUBLIC"): then it is all the name
                        if (rest != null && !System.Text.RegularExpressions.Regex.IsMatch(rest, @"^-?[0-9.]+ -?[0-9.]+$"))
                        {
                            arg += " " + rest;
                            rest = null;
                        }
                        Click(Need(arg), rest);
                        break;
                    case "type":
                        if (!UIElementsHost.Type(Need(arg), rest ?? ""))
                        {
                            throw new InvalidOperationException(arg + " has no enabled field to type into");
                        }
                        break;
                    case "key":
                        Key(arg);
                        break;
                    case "hover":
                        Hover(Need(arg), rest);
                        break;
                    case "drag":
                        Drag(Need(arg), rest);
                        break;
                    case "files":
                        // The next file dialog's answer (the paths the user picks).
                        Sydenor.UI.OpenFileDialog.HostAnswers.Enqueue(line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray());
                        break;
                    case "clipboard":
                        // What the user copied; "\n" in the text is a new line.
                        GUIUtility.systemCopyBuffer = line.Substring("clipboard".Length).Trim().Replace("\\n", "\n");
                        break;
                    case "wait":
                        RunFrames(double.Parse(arg, CultureInfo.InvariantCulture));
                        break;
                    case "waitfor":
                        string text = rest;
                        if (!RunFrames(30, () => Find(arg, text) != null))
                        {
                            throw new TimeoutException(arg + (text != null ? " showing \"" + text + "\"" : "") + " not visible after 30 s");
                        }
                        break;
                    case "quit":
                        return false;
                    default:
                        throw new ArgumentException("unknown command " + parts[0]);
                }
            }
            catch (Exception e)
            {
                failed = true;
                Console.WriteLine("error: " + e.Message);
            }
            Console.Out.Flush();
            return true;
        }

        private static VisualElement Need(string name)
        {
            if (name == null)
            {
                throw new ArgumentException("an element name is needed");
            }
            return Find(name) ?? throw new InvalidOperationException("no visible element " + name);
        }

        // The numbers of a command's "X Y ..." (none for null).
        private static float[] Numbers(string text)
        {
            return (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        private static void Click(VisualElement element, string point)
        {
            Vector2? local = null;
            if (point != null)
            {
                var xy = Numbers(point);
                local = new Vector2(xy[0], xy[1]);
            }
            var wb = element.worldBound;
            var at = local.HasValue ? new Vector2(wb.x + local.Value.x, wb.y + local.Value.y) : wb.center;
            // Legacy Input has its origin bottom-left.
            EngineHost.SetMouse(new Vector3(at.x, UIElementsHost.PanelSize.y - at.y, 0f), -1, false);
            // checked before the click: its handler may disable the element (Cutting's Start, say)
            if (!element.enabledInHierarchy)
            {
                throw new InvalidOperationException(element.name + " is disabled");
            }
            UIElementsHost.Click(element, local);
        }

        // Presses the left button at local X1 Y1 of the element, moves to X2 Y2 in ten steps (a frame each) and releases it there.
        private static void Drag(VisualElement element, string points)
        {
            var v = Numbers(points);
            if (v.Length != 4)
            {
                throw new ArgumentException("drag needs X1 Y1 X2 Y2");
            }
            var wb = element.worldBound;
            Vector2 from = new Vector2(wb.x + v[0], wb.y + v[1]), to = new Vector2(wb.x + v[2], wb.y + v[3]);
            var picked = element.panel.Pick(from);
            UIElementsHost.PointerMove(element.panel, from);
            UIElementsHost.PointerDown(element.panel, from, target: picked != null && element.Contains(picked) ? picked : element);
            for (int i = 1; i <= 10; i++)
            {
                var at = from + (to - from) * (i / 10f);
                EngineHost.SetMouse(new Vector3(at.x, UIElementsHost.PanelSize.y - at.y, 0f), 0, true);
                UIElementsHost.PointerMove(element.panel, at);
                Frame();
            }
            UIElementsHost.PointerUp(element.panel, to);
            EngineHost.SetMouse(new Vector3(to.x, UIElementsHost.PanelSize.y - to.y, 0f), 0, false);
            Frame();
        }

        // Moves the mouse onto the element (at local X Y, default its centre) without pressing a button (tooltips open on hover).
        private static void Hover(VisualElement element, string point)
        {
            var xy = point != null ? Numbers(point) : null;
            var at = xy != null ? new Vector2(element.worldBound.x + xy[0], element.worldBound.y + xy[1]) : element.worldBound.center;
            EngineHost.SetMouse(new Vector3(at.x, UIElementsHost.PanelSize.y - at.y, 0f), -1, false);
            UIElementsHost.PointerMove(element.panel, at, element);
        }

        // Presses the key for one frame: Input (EngineHost.SetKey) and a UI key event to the focused element.
        private static void Key(string spec)
        {
            var tokens = (spec ?? "").Split('+');
            var held = new List<KeyCode>();
            var modifiers = EventModifiers.None;
            foreach (var mod in tokens.Take(tokens.Length - 1).Select(t => t.ToLowerInvariant()))
            {
                switch (mod)
                {
                    case "ctrl": modifiers |= EventModifiers.Control; held.Add(KeyCode.LeftControl); break;
                    case "shift": modifiers |= EventModifiers.Shift; held.Add(KeyCode.LeftShift); break;
                    case "alt": modifiers |= EventModifiers.Alt; held.Add(KeyCode.LeftAlt); break;
                    case "cmd": modifiers |= EventModifiers.Command; held.Add(KeyCode.LeftCommand); break;
                    default: throw new ArgumentException("unknown modifier " + mod);
                }
            }
            string name = tokens[tokens.Length - 1];
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) || char.IsDigit(name[0]))
            {
                throw new ArgumentException("unknown key code " + name);
            }
            held.Add(key);
            held.ForEach(k => EngineHost.SetKey(k, true));
            UIElementsHost.Key(key, modifiers);
            // The keys stay down for exactly one frame and are released on the next, whatever the
            // command, where a real keyboard holds them as long as the user does.
            Frame();
            held.ForEach(k => EngineHost.SetKey(k, false));
            Frame();
        }
    }
}
