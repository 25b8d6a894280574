// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. VisualTreeAsset read from a UXML file. Tags (with or without a `ui:`/`engine:` prefix)
// name element types: this namespace's controls, or any loaded type marked [UxmlElement], by full or simple
// class name. Attributes: name, class (space-separated), style (inline: display, visibility, position,
// sizes, offsets, margins, flex-grow, overflow), placeholder-text, and any other one sets the property
// marked [UxmlAttribute] whose kebab-case name (max-value -> MaxValue) or exact name matches, else the public
// property of that name without dashes (picking-mode -> pickingMode, binding-path -> bindingPath,
// low-value -> lowValue, ...), converting the text to the property's type; `value` is set last.
// <Template name src> + <Instance template> (src relative to the UXML file, or found under
// Resources.RootPath by file name) with <AttributeOverrides element-name ...>; <Style src> (found as a
// template's src is) loads that USS file's StyleSheet (StyleSheet.cs): at the top of the file it goes to
// the element the tree is cloned into, inside an element to that element. Resources.Load<VisualTreeAsset>(path)
// reads RootPath/path.uxml (UIElementsHost.Init registers the loader).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Parses each UXML file once per full path into a cached asset, which maps its top-level
    /// Template names to resolved paths and loads its top-level Style sheets. Every CloneTree or
    /// Instantiate call then builds fresh elements from that parsed XML. Build recurses through the
    /// tree: an Instance clones its template file's own asset and applies AttributeOverrides to
    /// descendants with that name, and any other tag becomes the type FindType returns, or a plain
    /// VisualElement when no type matches or construction fails. FindType rescans all loaded
    /// assemblies once on a miss. Attribute conversion failures are logged, not thrown.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class UxmlElementAttribute : Attribute
    {
        public UxmlElementAttribute()
        {
        }

        public UxmlElementAttribute(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UxmlAttributeAttribute : Attribute
    {
        public UxmlAttributeAttribute()
        {
        }

        public UxmlAttributeAttribute(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public class VisualTreeAsset : ScriptableObject
    {
        private static readonly Dictionary<string, VisualTreeAsset> LoadedFiles = new Dictionary<string, VisualTreeAsset>();
        private static Dictionary<string, Type> elementTypes;

        private XElement uxml;
        private string sourceFile;
        private readonly List<StyleSheet> sheets = new List<StyleSheet>();
        private readonly Dictionary<string, string> templatePaths = new Dictionary<string, string>();

        public IEnumerable<StyleSheet> stylesheets => sheets;

        public static VisualTreeAsset LoadFromFile(string path)
        {
            var full = Path.GetFullPath(path);
            if (LoadedFiles.TryGetValue(full, out var loaded))
            {
                return loaded;
            }
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(full);
            asset.sourceFile = full;
            asset.uxml = XDocument.Load(full).Root;
            LoadedFiles[full] = asset;
            foreach (var x in asset.uxml.Elements())
            {
                if (x.Name.LocalName == "Template")
                {
                    asset.templatePaths[(string)x.Attribute("name") ?? ""] = asset.ResolvePath((string)x.Attribute("src") ?? (string)x.Attribute("path"));
                }
                else if (x.Name.LocalName == "Style")
                {
                    asset.sheets.Add(asset.LoadStyle(x));
                }
            }
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            container.visualTreeAssetSource = this;
            return container;
        }

        public TemplateContainer CloneTree()
        {
            return Instantiate();
        }

        public void CloneTree(VisualElement target)
        {
            if (uxml == null)
            {
                return;
            }
            foreach (var sheet in sheets)
            {
                target.styleSheets.Add(sheet);
            }
            foreach (var x in uxml.Elements())
            {
                var element = Build(x);
                if (element != null)
                {
                    element.visualTreeAssetSource = this;
                    target.Add(element);
                }
            }
        }

        private VisualElement Build(XElement x)
        {
            VisualElement element;
            switch (x.Name.LocalName)
            {
                case "Template":
                case "Style":
                case "AttributeOverrides":
                    return null;
                case "Instance":
                    element = BuildInstance(x);
                    break;
                default:
                    element = Create(x);
                    ApplyAttributes(element, x.Attributes());
                    break;
            }
            foreach (var child in x.Elements())
            {
                if (child.Name.LocalName == "Style")
                {
                    element.styleSheets.Add(LoadStyle(child));
                    continue;
                }
                var built = Build(child);
                if (built != null)
                {
                    element.Add(built);
                }
            }
            return element;
        }

        private VisualElement Create(XElement x)
        {
            var type = FindType(x.Name.NamespaceName, x.Name.LocalName);
            if (type == null)
            {
                Debug.LogWarning("UXML " + sourceFile + ": unknown element <" + x.Name.LocalName + ">, a VisualElement stands for it");
                return new VisualElement();
            }
            try
            {
                return (VisualElement)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return new VisualElement();
            }
        }

        private TemplateContainer BuildInstance(XElement x)
        {
            var templateName = (string)x.Attribute("template") ?? "";
            TemplateContainer container;
            if (templatePaths.TryGetValue(templateName, out var file) && file != null && File.Exists(file))
            {
                container = LoadFromFile(file).Instantiate();
            }
            else
            {
                Debug.LogWarning("UXML " + sourceFile + ": template '" + templateName + "' not found");
                container = new TemplateContainer(templateName);
            }
            ApplyAttributes(container, x.Attributes().Where(a => a.Name.LocalName != "template"));
            foreach (var overrides in x.Elements().Where(e => e.Name.LocalName == "AttributeOverrides"))
            {
                var target = (string)overrides.Attribute("element-name");
                var attributes = overrides.Attributes().Where(a => a.Name.LocalName != "element-name").ToList();
                container.Query<VisualElement>(target).ForEach(e => ApplyAttributes(e, attributes));
            }
            return container;
        }

        private StyleSheet LoadStyle(XElement x)
        {
            var path = ResolvePath((string)x.Attribute("src") ?? (string)x.Attribute("path"));
            return path != null ? StyleSheet.Load<StyleSheet>(path) : CreateInstance<StyleSheet>();
        }

        internal static int StableHash(string text)
        {
            var hash = 17;
            foreach (var c in text)
            {
                hash = unchecked(hash * 31 + c);
            }
            return hash;
        }

        // src="Foo.uxml", "../X/Foo.uxml", "/Assets/.../Foo.uxml" or "project://database/Assets/...?guid=..#Foo".
        private string ResolvePath(string src)
        {
            if (string.IsNullOrEmpty(src))
            {
                return null;
            }
            src = Uri.UnescapeDataString(src);
            if (src.StartsWith("project://database/", StringComparison.Ordinal))
            {
                src = src.Substring("project://database/".Length);
            }
            var cut = src.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0)
            {
                src = src.Substring(0, cut);
            }
            var dir = Path.GetDirectoryName(sourceFile) ?? ".";
            var candidates = new List<string>();
            if (!src.StartsWith("/", StringComparison.Ordinal))
            {
                candidates.Add(Path.Combine(dir, src));
            }
            var trimmed = src.TrimStart('/');
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
            {
                candidates.Add(Path.Combine(d.FullName, trimmed));
            }
            var resources = trimmed.LastIndexOf("Resources/", StringComparison.Ordinal);
            if (resources >= 0)
            {
                candidates.Add(Path.Combine(Resources.RootPath, trimmed.Substring(resources + "Resources/".Length)));
            }
            candidates.Add(Path.Combine(dir, Path.GetFileName(trimmed)));
            var found = candidates.FirstOrDefault(File.Exists);
            if (found == null && Directory.Exists(Resources.RootPath))
            {
                found = Directory.EnumerateFiles(Resources.RootPath, Path.GetFileName(trimmed), SearchOption.AllDirectories).FirstOrDefault();
            }
            return found ?? candidates[0];
        }

        // ---- element types ----

        private static Type FindType(string ns, string local)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                if (elementTypes == null || pass == 1)
                {
                    elementTypes = ScanElementTypes();
                }
                var simple = local.Substring(local.LastIndexOf('.') + 1);
                foreach (var key in new[] { string.IsNullOrEmpty(ns) ? null : ns + "." + local, local, simple })
                {
                    if (key != null && elementTypes.TryGetValue(key, out var type))
                    {
                        return type;
                    }
                }
            }
            return null;
        }

        private static Dictionary<string, Type> ScanElementTypes()
        {
            var map = new Dictionary<string, Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var t in types)
                {
                    if (!typeof(VisualElement).IsAssignableFrom(t) || t.IsAbstract || t.IsGenericTypeDefinition || t.GetConstructor(Type.EmptyTypes) == null)
                    {
                        continue;
                    }
                    var marked = t.GetCustomAttribute<UxmlElementAttribute>(false);
                    var builtIn = t.Namespace == "UnityEngine.UIElements" && t.IsPublic;
                    if (!builtIn && marked == null)
                    {
                        continue;
                    }
                    map[t.FullName ?? t.Name] = t;
                    if (!map.ContainsKey(t.Name) || builtIn)
                    {
                        map[t.Name] = t;
                    }
                    if (!string.IsNullOrEmpty(marked?.name))
                    {
                        map[marked.name] = t;
                    }
                }
            }
            return map;
        }

        // ---- attributes ----

        private static void ApplyAttributes(VisualElement element, IEnumerable<XAttribute> attributes)
        {
            string value = null;
            foreach (var a in attributes)
            {
                if (a.IsNamespaceDeclaration)
                {
                    continue;
                }
                var attr = a.Name.LocalName;
                switch (attr)
                {
                    case "name":
                        element.name = a.Value;
                        break;
                    case "class":
                        foreach (var c in a.Value.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            element.AddToClassList(c);
                        }
                        break;
                    case "style":
                        ((InlineStyle)element.style).Parse(a.Value);
                        break;
                    case "value":
                        value = a.Value;
                        break;
                    case "placeholder-text":
                        if (element is ITextEdition edition)
                        {
                            edition.placeholder = a.Value;
                        }
                        break;
                    case "hide-placeholder-on-focus":
                        if (element is ITextEdition hiding)
                        {
                            hiding.hidePlaceholderOnFocus = a.Value == "true";
                        }
                        break;
                    case "src":
                    case "template":
                    case "content-container":
                        break;
                    default:
                        SetMember(element, attr, a.Value);
                        break;
                }
            }
            if (value != null)
            {
                SetMember(element, "value", value);
            }
        }

        private static void SetMember(object target, string attr, string text)
        {
            var flat = attr.Replace("-", "");
            MemberInfo member = null;
            for (var t = target.GetType(); t != null && member == null; t = t.BaseType)
            {
                member = t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m is PropertyInfo || m is FieldInfo)
                    .FirstOrDefault(m =>
                    {
                        var ua = m.GetCustomAttribute<UxmlAttributeAttribute>();
                        return ua != null && (ua.name == attr || Kebab(m.Name) == attr || string.Equals(m.Name, flat, StringComparison.OrdinalIgnoreCase));
                    });
            }
            if (member == null)
            {
                for (var t = target.GetType(); t != null && member == null; t = t.BaseType)
                {
                    member = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(p => p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                                             && string.Equals(p.Name, flat, StringComparison.OrdinalIgnoreCase));
                }
            }
            if (member == null)
            {
                return;
            }
            try
            {
                if (member is PropertyInfo property)
                {
                    property.SetValue(target, Convert(text, property.PropertyType));
                }
                else
                {
                    ((FieldInfo)member).SetValue(target, Convert(text, ((FieldInfo)member).FieldType));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("UXML attribute " + attr + "=\"" + text + "\" on " + target.GetType().Name + ": " + (e.InnerException ?? e).Message);
            }
        }

        internal static string Kebab(string name)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (char.IsUpper(c) && i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])
                                                 || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
                {
                    sb.Append('-');
                }
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static object Convert(string text, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(int)) return int.Parse(text, inv);
            if (type == typeof(long)) return long.Parse(text, inv);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, inv);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, inv);
            if (type == typeof(char)) return text.Length > 0 ? text[0] : '\0';
            if (type.IsEnum) return Enum.Parse(type, text.Replace("-", ""), true);
            if (type == typeof(Color)) return ParseColor(text);
            if (type == typeof(Vector2))
            {
                var parts = text.Split(',');
                return new Vector2(float.Parse(parts[0], inv), float.Parse(parts[1], inv));
            }
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType && type.GetGenericArguments()[0] == typeof(string))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    list.Add(item.Trim());
                }
                return list;
            }
            throw new NotSupportedException("cannot convert to " + type.Name);
        }

        // #RGB, #RRGGBB, #RRGGBBAA, rgb(r, g, b), rgba(r, g, b, a) or a Color property name (red, white, ...).
        private static Color ParseColor(string text)
        {
            text = text.Trim();
            if (text.StartsWith("#"))
            {
                var hex = text.Substring(1);
                if (hex.Length == 3)
                {
                    hex = string.Concat(hex.Select(c => new string(c, 2)));
                }
                Func<int, float> channel = i => i + 2 <= hex.Length ? System.Convert.ToInt32(hex.Substring(i, 2), 16) / 255f : 1f;
                return new Color(channel(0), channel(2), channel(4), channel(6));
            }
            if (text.StartsWith("rgb"))
            {
                var inner = text.Substring(text.IndexOf('(') + 1).TrimEnd(')');
                var v = inner.Split(',').Select(p => float.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new Color(v[0] / 255f, v[1] / 255f, v[2] / 255f, v.Length > 3 ? v[3] : 1f);
            }
            var named = typeof(Color).GetProperty(text.ToLowerInvariant(), BindingFlags.Public | BindingFlags.Static);
            return named != null ? (Color)named.GetValue(null) : Color.clear;
        }
    }
}
