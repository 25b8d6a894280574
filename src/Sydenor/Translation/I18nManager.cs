/*
 * Bundles made by Add call back into TryGetText, which looks in the current language's table and
 * then in the default language's table. Each language table is loaded and parsed on first use
 * while the lock is held, then cached for the life of the manager. A failed load caches an empty
 * table, so the failure is logged once and not retried. Cached tables are never changed
 * afterwards, so lookups read them without the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NLog;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.Translation
{
    /// <summary>
    /// Holds the translated texts of the application's languages, grouped in named bundles.
    /// The texts of a language are read once, on first use, from the resource text file
    /// <c>Translations/&lt;lang&gt;</c> (src/Resources/Translations/en.txt): ini-like lines <c>key = text</c> under a
    /// <c>[BundleName]</c> section header; <c>#</c> or <c>;</c> starts a comment line; <c>\n</c>, <c>\t</c> and <c>\\</c>
    /// in a text are a line break, a tab and a backslash. A key missing in <see cref="Lang"/> is looked up in
    /// <see cref="DefaultLang"/>.
    /// </summary>
    public class I18nManager
    {
        /// <summary>
        /// Resource path prefix; the language code is appended as prefix/lang with no file
        /// extension, the form Resources.Load expects.
        /// </summary>
        public const string ResourcesFolder = "Translations";

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly object syncRoot = new object();
        /// <summary>
        /// Bundles by name, so repeated Add calls with one name share one bundle and its record of
        /// the missing keys it has already reported.
        /// </summary>
        private readonly Dictionary<string, I18nBundle> bundles = new Dictionary<string, I18nBundle>();
        /// <summary>
        /// Language code, then bundle name, then key, mapping to text; filled by GetLanguageTable
        /// and never emptied.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> languageTables =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        public I18nManager(params string[] langs)
        {
            if (langs == null || langs.Length == 0)
            {
                throw new ArgumentException("At least one language is needed", nameof(langs));
            }

            // Copies the array, so later changes to the caller's array do not alter Languages or
            // the default.
            Languages = langs.ToArray();
            DefaultLang = Languages[0];

            // Example: with langs ("en", "de") and a German UI culture, "de" matches and Lang is
            // "de"; with a French UI culture nothing matches and Lang is "en". Lang is fixed once
            // the manager is built.
            var systemLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            Lang = Languages.FirstOrDefault(x => string.Equals(x, systemLang, StringComparison.OrdinalIgnoreCase))
                   ?? DefaultLang;
        }

        /// <summary>The languages the application has texts for; the first one is the default.</summary>
        public IReadOnlyList<string> Languages { get; }

        /// <summary>The language the texts are shown in (the system language when it is one of <see cref="Languages"/>).</summary>
        public string Lang { get; }

        public string DefaultLang { get; }

        /// <summary>Returns the bundle of that name, creating it on the first call.</summary>
        public I18nBundle Add(string bundleName)
        {
            if (string.IsNullOrEmpty(bundleName))
            {
                throw new ArgumentException("A bundle needs a name", nameof(bundleName));
            }

            // The lock makes concurrent Add calls with one name return the same instance.
            lock (syncRoot)
            {
                if (!bundles.TryGetValue(bundleName, out var bundle))
                {
                    bundle = new I18nBundle(this, bundleName);
                    bundles.Add(bundleName, bundle);
                }

                return bundle;
            }
        }

        /// <summary>The text of <paramref name="key"/> in <paramref name="bundleName"/>, in <see cref="Lang"/> or else <see cref="DefaultLang"/>.</summary>
        internal bool TryGetText(string bundleName, string key, out string text)
        {
            // Looks in Lang first; the default language is loaded and searched only when that
            // lookup misses.
            if (TryGetText(Lang, bundleName, key, out text))
            {
                return true;
            }

            // Skips the second lookup when Lang is the default. Example: with Lang "de", a key
            // missing from the German Main section but present in the English one gives the
            // English text.
            return Lang != DefaultLang && TryGetText(DefaultLang, bundleName, key, out text);
        }

        private bool TryGetText(string lang, string bundleName, string key, out string text)
        {
            text = null;
            // The first lookup in a language may read and parse its resource here.
            var table = GetLanguageTable(lang);
            // A bundle missing from the file and a key missing from the bundle both give false
            // with text null.
            return table.TryGetValue(bundleName, out var bundleTexts) && bundleTexts.TryGetValue(key, out text);
        }

        private Dictionary<string, Dictionary<string, string>> GetLanguageTable(string lang)
        {
            // Holding the lock through Load keeps two threads from parsing the same language at
            // once.
            lock (syncRoot)
            {
                if (!languageTables.TryGetValue(lang, out var table))
                {
                    // Load catches its own errors and returns an empty table instead, which is
                    // cached as well.
                    table = Load(lang);
                    languageTables.Add(lang, table);
                }

                return table;
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Load(string lang)
        {
            var path = ResourcesFolder + "/" + lang;
            try
            {
                // Resources.Load gives null when there is no text asset at the path; an empty file
                // is handled the same way.
                var asset = Resources.Load<TextAsset>(path);
                if (asset == null || string.IsNullOrEmpty(asset.text))
                {
                    Log.Error("Translations for language {Lang} not found in resources: {Path}", lang, path);
                    return new Dictionary<string, Dictionary<string, string>>();
                }

                // The path is passed only so that warnings about ignored lines can name it.
                var table = Parse(asset.text, path);
                Log.Info("Translations loaded for {Lang}: {Count} texts in {Bundles} bundles",
                    lang, table.Values.Sum(x => x.Count), table.Count);
                return table;
            }
            catch (Exception e)
            {
                Log.Error(e, "Loading translations for language {Lang} failed: {Path}", lang, path);
                return new Dictionary<string, Dictionary<string, string>>();
            }
        }

        /// <summary>
        /// Reads line by line and tracks the current section; a header reopens an existing section
        /// of that name, so repeated sections merge, and a repeated key keeps its last text.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Parse(string content, string context)
        {
            var table = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> section = null;
            using (var reader = new StringReader(content))
            {
                string line;
                var lineNo = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNo++;
                    // Trimming lets lines be indented, but a text can never keep leading or
                    // trailing spaces.
                    line = line.Trim();
                    // A comment marker counts only at the start of a line, so "key = a # b" keeps
                    // "a # b" as its text.
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Example: "[ Menu ]" opens the bundle "Menu".
                        var name = line.Substring(1, line.Length - 2).Trim();
                        if (!table.TryGetValue(name, out section))
                        {
                            section = new Dictionary<string, string>();
                            table.Add(name, section);
                        }

                        continue;
                    }

                    // Only the first '=' splits the line, so "eq = a=b" gives the key eq and the
                    // text a=b. An index of 0 means an empty key and is ignored, as is any line
                    // that comes before the first section.
                    var equalIndex = line.IndexOf('=');
                    if (equalIndex <= 0 || section == null)
                    {
                        Log.Warn("Translation line ignored (no '=' or no [bundle] before it): {Context}:{LineNumber}", context, lineNo);
                        continue;
                    }

                    var key = line.Substring(0, equalIndex).Trim();
                    var value = Unescape(line.Substring(equalIndex + 1).Trim());
                    section[key] = value;
                }
            }

            return table;
        }

        /// <summary>
        /// Replaces the escapes in one pass from left to right, and returns the value unchanged
        /// when it has no backslash.
        /// </summary>
        private static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0)
            {
                return value;
            }

            var result = new System.Text.StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // A backslash as the last character has nothing to escape and is kept as it is.
                if (c != '\\' || i == value.Length - 1)
                {
                    result.Append(c);
                    continue;
                }

                // Takes the next character as well, so a double backslash followed by n gives a
                // backslash and an n, not a line break.
                var next = value[++i];
                switch (next)
                {
                    case 'n':
                        result.Append('\n');
                        break;
                    case 't':
                        result.Append('\t');
                        break;
                    case '\\':
                        result.Append('\\');
                        break;
                    default:
                        // Any other escape is kept as written, backslash included, for example \x
                        // stays \x.
                        result.Append(c).Append(next);
                        break;
                }
            }

            return result.ToString();
        }
    }
}
