using System;
using System.IO;
using NLog;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.Logging;

namespace Sydenor.Backend.Utils.IO
{
    public static class FilesystemUtils
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static void EnsureDirs(string dir)
        {
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        public static void EnsureDirsForFile(string filePath)
        {
            EnsureDirs(Path.GetDirectoryName(filePath));
        }

        /// <summary>Moves a damaged file aside to <c>&lt;file&gt;.bak</c> (replacing an older one), so it is not read again.</summary>
        public static void MoveErrorFileToBak(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Move(filePath, filePath + ".bak", true);
                    Log.Warn("File moved aside: {FilePath}.bak", filePath);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "File cannot be moved aside: {FilePath}", filePath);
            }
        }

        /// <summary>The file's JSON as <typeparamref name="T"/>; default when the file is missing or unreadable.</summary>
        public static T SimpleJsonLoad<T>(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return default;
                }

                string json = File.ReadAllText(path);
                return string.IsNullOrWhiteSpace(json) ? default : JsonUtils.ToObject<T>(json);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Cannot load JSON file: {FilePath}", path);
                return default;
            }
        }

        /// <summary>Writes the value as JSON through a temporary file, so a crash never leaves half a file.</summary>
        public static void SimpleJsonSave<T>(string path, T value)
        {
            EnsureDirsForFile(path);
            string tmpPath = path + ".tmp";
            File.WriteAllText(tmpPath, JsonUtils.ToJSON(value));
            File.Move(tmpPath, path, true);
        }
    }
}
