using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using NLog;
using SydenorLib.Logging;
using SydenorLib.Utils.Security;
using UnityEngine; 
using File = System.IO.File;

namespace Sydenor.Backend.Settings
{
    public class ConfigReader
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private static bool Debug => Log.IsDebugEnabled;

        private readonly StringDictionary values = new StringDictionary();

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

        private void Parse(TextReader reader, string context)
        {
            try
            {
                string line;
                var lineNo = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    lineNo++;
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                    {
                        continue;
                    }

                    var equalIndex = line.IndexOf("=", StringComparison.Ordinal);
                    if (equalIndex <= 0)
                    {
                        Log.Warn("config line has no = char, file: {Context} : {LineNumber}", context, lineNo);
                        continue;
                    }

                    var key = line.Substring(0, equalIndex).Trim();

                    var value = line.Substring(equalIndex + 1).Trim();

                    if (string.IsNullOrWhiteSpace(key))
                    {
                        Log.Warn("config line has empty key, file: {Context} : {LineNumber}", context, lineNo);
                        continue;
                    }

                    values[key] = value;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error parsing file: {Context} ", context);
            }
        }

        public string GetValue(string key, string defaultValue = null)
        {
            return !values.ContainsKey(key)
                ? defaultValue
                : values[key];
        }

        public void Clear()
        {
            values.Clear();
        }
    }
}
