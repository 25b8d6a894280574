// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. StyleSheet (and ThemeStyleSheet): a USS file's rules that set `display`; every other
// property, at-rule and selector with a pseudo-class (:hover, ...) is skipped. Selectors: type (C# class
// name), `*`, `.class`, `#name`, compounds of these (`Button.active`), descendant (space) and child (`>`).
// An element's display from sheets (SheetDisplay): the rules of the sheets on the element and on its
// ancestors that match it; the most specific wins (ids, then classes, then types), then a sheet on a nearer
// element, then the later sheet and rule, as in Unity. ResolvedStyle lets an inline style.display win.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        private static readonly Dictionary<string, StyleSheet> LoadedFiles = new Dictionary<string, StyleSheet>();

        internal readonly List<UssRule> rules = new List<UssRule>();

        public int contentHash { get; set; }

        // The sheet of a USS/TSS file, read once; a missing file gives an empty sheet.
        internal static T Load<T>(string file) where T : StyleSheet
        {
            var full = Path.GetFullPath(file);
            if (LoadedFiles.TryGetValue(full, out var loaded) && loaded is T sheet)
            {
                return sheet;
            }
            sheet = CreateInstance<T>();
            sheet.name = Path.GetFileNameWithoutExtension(full);
            sheet.contentHash = VisualTreeAsset.StableHash(full);
            if (File.Exists(full))
            {
                sheet.Parse(File.ReadAllText(full));
            }
            LoadedFiles[full] = sheet;
            return sheet;
        }

        private void Parse(string uss)
        {
            uss = Regex.Replace(uss, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match block in Regex.Matches(uss, @"([^{}]*)\{([^{}]*)\}"))
            {
                var display = block.Groups[2].Value.Split(';').Select(d => d.Split(':'))
                    .LastOrDefault(d => d.Length == 2 && d[0].Trim() == "display")?[1].Replace("!important", "").Trim();
                if (display == null)
                {
                    continue;
                }
                var prelude = block.Groups[1].Value;
                foreach (var selector in prelude.Substring(prelude.LastIndexOf(';') + 1).Split(','))
                {
                    var rule = UssRule.Parse(selector, display == "none" ? DisplayStyle.None : DisplayStyle.Flex);
                    if (rule != null)
                    {
                        rules.Add(rule);
                    }
                }
            }
        }

        internal static DisplayStyle? SheetDisplay(VisualElement element)
        {
            DisplayStyle? display = null;
            var best = (-1, 0, 0, 0);
            var level = 0;
            for (var host = element; host != null; host = host.parent, level++)
            {
                for (var s = 0; s < host.styleSheetList.Count; s++)
                {
                    var sheetRules = host.styleSheetList[s].rules;
                    for (var r = 0; r < sheetRules.Count; r++)
                    {
                        var key = (sheetRules[r].specificity, -level, s, r);
                        if (key.CompareTo(best) > 0 && sheetRules[r].Matches(element))
                        {
                            best = key;
                            display = sheetRules[r].display;
                        }
                    }
                }
            }
            return display;
        }
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    internal sealed class UssRule
    {
        private static readonly Regex Compound = new Regex(@"^(\*|[A-Za-z_][\w-]*)?((?:[#.][\w-]+)*)$");

        private readonly List<(string type, string[] names, string[] classes, bool child)> parts = new List<(string, string[], string[], bool)>();

        internal DisplayStyle display;
        internal int specificity;

        // Null for a selector this stand-in does not match (pseudo-classes, attributes, ...).
        internal static UssRule Parse(string selector, DisplayStyle display)
        {
            var rule = new UssRule { display = display };
            var child = false;
            foreach (var token in selector.Replace(">", " > ").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == ">")
                {
                    child = true;
                    continue;
                }
                var m = Compound.Match(token);
                if (!m.Success)
                {
                    return null;
                }
                var type = m.Groups[1].Success && m.Groups[1].Value != "*" ? m.Groups[1].Value : null;
                var simple = Regex.Matches(m.Groups[2].Value, @"[#.][\w-]+").Select(x => x.Value).ToList();
                var names = simple.Where(x => x[0] == '#').Select(x => x.Substring(1)).ToArray();
                var classes = simple.Where(x => x[0] == '.').Select(x => x.Substring(1)).ToArray();
                rule.parts.Add((type, names, classes, child));
                rule.specificity += names.Length * 10000 + classes.Length * 100 + (type != null ? 1 : 0);
                child = false;
            }
            return rule.parts.Count > 0 && !child ? rule : null;
        }

        internal bool Matches(VisualElement element)
        {
            return Matches(parts.Count - 1, element);
        }

        private bool Matches(int i, VisualElement e)
        {
            var (type, names, classes, _) = parts[i];
            if ((type != null && e.GetType().Name != type) || names.Any(n => n != e.name) || !classes.All(e.ClassListContains))
            {
                return false;
            }
            if (i == 0)
            {
                return true;
            }
            if (parts[i].child)
            {
                return e.parent != null && Matches(i - 1, e.parent);
            }
            for (var a = e.parent; a != null; a = a.parent)
            {
                if (Matches(i - 1, a))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
