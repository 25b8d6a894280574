/*
 * Reads key = value lines from files, Unity Resources text assets or strings into one
 * StringDictionary. Its keys are case-insensitive, and each new assignment replaces any earlier
 * value for the same key. Parse errors are logged and swallowed, so one bad source does not stop
 * the others from loading. Typed getters convert the stored string and fall back to a caller
 * default, false or null when the key is missing or the text does not parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using NLog;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Utils.Security;
using UnityEngine; 
using File = System.IO.File;

namespace Sydenor.Backend.Settings
{
    public class ConfigParser
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        /// <summary>
        /// Lets debug-only log content be skipped entirely. When debug logging is enabled,
        /// ParseFile reads the file a second time just to log it.
        /// </summary>
        private static bool Debug => Log.IsDebugEnabled;

        private readonly StringDictionary values = new StringDictionary();

        /// <summary>
        /// A null or empty path and a file that does not exist both return silently; read errors
        /// are logged.
        /// </summary>
        public void ParseFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
            {
                return;
            }

            try
            {
                if (Debug)
                {
                    Log.Debug("Custom config file {FilePath}: {FileContent}", filePath, File.ReadAllText(filePath));
                }
                using (var reader = new StreamReader(filePath, Encoding.UTF8))
                {
                    Parse(reader, filePath);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error opening file: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// A missing asset or blank text returns without a log entry. With decrypt set, the text is
        /// decrypted before parsing, and exceptions from either step are logged.
        /// </summary>
        public void ParseResourceFile(string filePath, string context, bool decrypt = false)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            try
            {
                var text = Resources.Load<TextAsset>(filePath)?.text;

                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                if (decrypt)
                {
                    text = SimpleCryptor.DecryptAscii(text);
                }
                if (Debug)
                {
                    Log.Debug("Custom resources config file {FilePath}:{Content}", filePath, text);
                }

                ParseString(text, context);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error opening file from resources: {FilePath}", filePath);
            }
        }

        public void ParseString(string str, string context)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return;
            }

            using (TextReader reader = new StringReader(str))
            {
                Parse(reader, context);
            }
        }

        /// <summary>
        /// Splits each line at its first '=', so "A = b=c" stores key A with value b=c. An
        /// exception stops the remaining lines but keeps the keys already stored.
        /// </summary>
        private void Parse(TextReader reader, string context)
        {
            try
            {
                string line;
                var lineNo = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNo++;
                    // Comment markers count only in the first column; an indented ';' line is
                    // parsed like any other line.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                    {
                        continue;
                    }

                    var equalIndex = line.IndexOf("=", StringComparison.Ordinal);
                    // IndexOf returns -1 when there is no '=' and 0 when the line starts with '=';
                    // both cases are skipped with a warning.
                    if (equalIndex <= 0)
                    {
                        Log.Warn("config line has no = char, file: {Context} : {LineNumber}", context, lineNo);
                        continue;
                    }

                    var key = line.Substring(0, equalIndex).Trim();

                    var value = line.Substring(equalIndex + 1).Trim();

                    // Catches lines like " = x", where '=' is not first but the key trims to
                    // nothing.
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        Log.Warn("config line has empty key, file: {Context} : {LineNumber}", context, lineNo);
                        continue;
                    }

                    // StringDictionary stores keys in lower case, so DataDir and datadir set the
                    // same entry, and the last assignment wins.
                    values[key] = value;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error parsing file: {Context} ", context);
            }
        }

        /// <summary>
        /// A key present with an empty value, such as "DatadogHost =", returns an empty string, not
        /// defaultValue.
        /// </summary>
        public string GetValue(string key, string defaultValue = null)
        {
            return !values.ContainsKey(key)
                ? defaultValue
                : values[key];
        }

        public bool GetBoolValue(string key)
        {
            var value = GetValue(key);
            // Only "1" or a case-insensitive "true" count; "yes", an empty string or a missing key
            // all give false.
            return value == "1" || bool.TryParse(value, out var result) && result;
        }

        /// <summary>A trailing comma (<c>DiagnosticsLevel = 0,</c>) is tolerated.</summary>
        public int GetIntValue(string key, int defaultValue)
        {
            var value = GetValue(key)?.TrimEnd(',', ' ');
            // Trailing spaces and commas are trimmed before parsing, so "0," gives 0 while "12abc"
            // or an out-of-range number gives defaultValue.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        public double GetDoubleValue(string key, double defaultValue)
        {
            // Falls back to defaultValue whenever ParserUtils.TryParseDouble reports failure,
            // including for a missing key.
            return ParserUtils.TryParseDouble(GetValue(key), out var result) ? result : defaultValue;
        }

        public T? GetEnum<T>(string key, T? defaultValue) where T : struct, Enum
        {
            // Matches names case-insensitively; Enum.TryParse also accepts numeric text. A missing
            // key fails to parse and returns defaultValue.
            return Enum.TryParse<T>(GetValue(key), true, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// A comma-separated list of enum names; names that are not members of <typeparamref name="T"/> become
        /// <paramref name="unknownValue"/>. Null when the key is not set.
        /// </summary>
        public SortedSet<T> GetSortedSet<T>(string key, T unknownValue) where T : struct, Enum
        {
            var value = GetValue(key);
            if (value == null)
            {
                return null;
            }

            // An empty value yields an empty set rather than null. Several unknown names collapse
            // into one unknownValue entry, and the set orders items by enum value.
            return new SortedSet<T>(value
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => Enum.TryParse<T>(name.Trim(), true, out var item) ? item : unknownValue));
        }

        public void Clear()
        {
            values.Clear();
        }
    }
}
