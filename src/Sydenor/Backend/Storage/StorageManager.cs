/*
 * Stores string data as `.json` files under a data directory, one file per slash-separated key.
 * Each saved file ends with a newline and a 32-character hash of the content. On load, the hash is
 * split off and checked, and files that fail are moved aside. Each file access takes a per-path
 * lock. The extension class adds typed JSON or custom-serializer save and load on top of
 * SaveString and LoadString. Default values delete the file, and unreadable files are moved out of
 * the way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NLog;
using JetBrains.Annotations;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Utils;
using Sydenor.Backend.Utils.IO;
using SydenorLib.Logging;
using SydenorLib.Utils;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;

namespace Sydenor.Backend.Storage
{
    [UsedImplicitly]
    public class StorageManager : IStorageManager
    {
        private const string fileExt = ".json";
        /// <summary>
        /// Separates the content from the trailing hash line.
        /// </summary>
        private const char HashSep = '\n';
        
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        
        /// <summary>
        /// One lock object per lowercased file path, shared by the read, write, delete and move
        /// calls of this instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> pathLocks = new ConcurrentDictionary<string, object>();
        
        private readonly IMetricManager metricManager;
        /// <summary>
        /// Read once at construction; when set, LoadString returns the content without checking the
        /// hash.
        /// </summary>
        private readonly bool noCheckHash;
        protected string dir;

        /// <summary>
        /// InitDir runs before CheckDir, so a subclass overriding InitDir picks the directory, and
        /// a blank choice throws before the object can be used.
        /// </summary>
        public StorageManager(IMetricManager metricManager)
        {
            this.metricManager = metricManager;
            InitDir();
            CheckDir();
            noCheckHash = AppConfig.StorageNoCheckHash;
        }

        public string Dir => dir;

        /// <summary> load file content, null if error </summary>
        public string LoadString(string key)
        {
            // The duration scope is disposed when the method returns, on every return path.
            using var scope = metricManager.CreateDurationMetricScope(Log.ForInfoEvent().Message("StorageManager | loading: {Key}", key), nameof(LoadString));
            var filePath = GetFileName(key);
            try
            {
                string str = null;
                // Only the read is inside the lock; hash parsing and checking work on the string
                // that was read.
                lock (GetPathLock(filePath))
                {
                    str = File.ReadAllText(filePath);
                }
                if (string.IsNullOrEmpty(str))
                {
                    return null;
                }
                var (fileHash, fileData) = GetHash(str);
                str = fileData;
                if (noCheckHash)
                {
                    return str;
                }

                // Content with no valid hash trailer is treated as corrupt and moved aside, unless
                // noCheckHash is set.
                if (fileHash == null)
                {
                    Log.Warn("File without hash: {FilePath}", filePath);
                    MoveError(key);
                    return null;
                }

                if (!SimpleHasher.CheckHashUtf8(str, fileHash))
                {
                    Log.Warn("File check failed: {FilePath}", filePath);
                    MoveError(key);
                    return null;
                }
                return str;
            }
            catch (FileNotFoundException) {}
            catch (DirectoryNotFoundException) {}
            catch (Exception e)
            {
                Log.Warn(e, "Error loading file: {FilePath}", filePath);
            }

            return null;
        }

        public void SaveString(string key, string str)
        {
            using var scope = metricManager.CreateDurationMetricScope(Log.ForInfoEvent().Message("StorageManager | saving: {Key}", key), nameof(SaveString));

            // A null or empty string deletes the file instead of writing it, so loading that key
            // later gives null.
            if (string.IsNullOrEmpty(str))
            {
                Delete(key);
                return;
            }
            var filePath = GetFileName(key);
            try
            {
                FilesystemUtils.EnsureDirsForFile(filePath);
                // The hash covers only the content; the newline and hash are appended after it,
                // giving the layout GetHash expects.
                var strHash = SimpleHasher.HashUtf8(str);
                // Both writes happen under one lock, so a reader on this instance never sees the
                // content without its hash line.
                lock (GetPathLock(filePath))
                {
                    File.WriteAllText(filePath, str);
                    File.AppendAllText(filePath, Environment.NewLine + strHash);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error saving file: {FilePath}", filePath);
            }
        }

        public void Delete(string key)
        {
            using var scope = metricManager.CreateDurationMetricScope(Log.ForInfoEvent().Message("StorageManager | deleting: {Key}", key), nameof(Delete));
            var filePath = GetFileName(key);
            try
            {
                lock (GetPathLock(filePath))
                {
                    // File.Delete does not throw for a missing file, but a missing directory
                    // throws and is logged here.
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error deleting file: {FilePath}", filePath);
            }
        }
        
        public void DeleteAll(string key)
        {
            using var scope = metricManager.CreateDurationMetricScope(Log.ForInfoEvent().Message("StorageManager | deleting all: {Key}", key), nameof(DeleteAll));
            // Works on the directory named by the key, not on the `.json` file of that key.
            FileUtils.DeleteDirectory(GetDirName(key), true);
        }
        
        public void MoveError(string key)
        {
            var filePath = GetFileName(key);
            lock (GetPathLock(filePath))
            {
                // Uses the same path lock as reads and writes, so the move never overlaps them on
                // this instance.
                FilesystemUtils.MoveErrorFileToBak(filePath);
            }
        }

        /// <summary>
        /// With searchLeaves, lists the files under the key's directory, giving names like "3" for
        /// "3.json". Without it, lists the subdirectories, and their names are left as they are.
        /// </summary>
        public IEnumerable<string> GetSubKeys(string key, bool searchLeaves = true)
        {
            var dirPath = GetDirName(key);
            try
            {
                // Stripping the directory prefix and the extension turns full paths back into key
                // segments that can be joined onto the parent key.
                var prefix = dirPath + Path.DirectorySeparatorChar;
                return (searchLeaves ? Directory.EnumerateFiles(dirPath) : Directory.EnumerateDirectories(dirPath))
                               .Select(f =>
                               {
                                   f = StringUtils.RemoveLeft(f, prefix);
                                   f = StringUtils.RemoveRight(f, fileExt);
                                   return f;
                               });
            }
            catch (DirectoryNotFoundException) {}
            catch (Exception e)
            {
                Log.Error(e, "GetSubKeys failed for: {Key}, {SearchLeaves}", key, searchLeaves);
            }

            return Enumerable.Empty<string>();
        }
        
        /// <summary>
        /// Tries 1, 2, 3… and returns the first number whose formatted key has no file; if
        /// format(1) and format(2) exist, it returns 3. It does not reserve the key.
        /// </summary>
        public int FindNewKey(Func<int, string> format)
        {
            var n = 0;
            string fileName;
            do
            {
                n++;
                fileName = GetFileName(format(n));
            } while (File.Exists(fileName));
            return n;
        }

        protected virtual void InitDir()
        {
            dir = AppConfig.DataDir;
        }
        
        private void CheckDir()
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                throw new InvalidOperationException("dir empty");
            }
        }
        
        /// <summary>
        /// Joins the parts with "/", so CreateKey("a", 1) gives "a/1".
        /// </summary>
        public static string CreateKey(params object[] parts)
        {
            return string.Join("/", parts);
        }

        /// <summary>
        /// CreateUserKey("42", "x") gives "users/42/x".
        /// </summary>
        public static string CreateUserKey(string id, params object[] parts)
        {
            return string.Join("/", new object[] { "users", id }.Concat(parts));
        }
        
        public static string CreateUserKey()
        {
            return string.Join("/", new[] { "users" });
        }
        
        public static string[] ParseKey(string key)
        {
            // Empty segments are dropped: "users//42/" parses to ["users", "42"].
            return key.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
        
        private string GetDirName(string key)
        {
            return Path.Combine(Dir, key);
        }

        private string GetFileName(string key)
        {
            return Path.Combine(Dir, key + fileExt);
        }

        private object GetPathLock(string path)
        {
            // in case of preventing different case for same path to get different locks
            path = path.ToLowerInvariant();
            // GetOrAdd returns the same object for every caller using the same lowercased path.
            return pathLocks.GetOrAdd(path, p => new object());
        }

        /// <summary>
        /// Splits a trailer of "\n" plus 32 letters or digits off the end. For "abc\n" followed by
        /// a 32-character hash, the length is 36, position 3 holds '\n', and the result is that
        /// hash and "abc". Any other ending returns a null hash and the full string.
        /// </summary>
        private static (string fileHash, string fileData) GetHash(string str)
        {
            var hashLen = 32 + 1; // \n(hash)
            if (str == null || str.Length < hashLen)
            {
                return (null, str);
            }
            if (str[str.Length - hashLen] != HashSep)
            {
                return (null, str);
            }
            var hash = str.Substring(str.Length - 32, 32);
            if (hash.Any(c => !char.IsLetterOrDigit(c)))
            {
                return (null, str);
            }
            // if Windows, with \r\n line split, skip \r
            if (str.Length > hashLen && str[str.Length - hashLen - 1] == '\r')
            {
                hashLen++;
            }

            str = str.Substring(0, str.Length - hashLen);
            return (hash, str);
        }
    }
    
    
    public static class StorageManagerExtension
    {
        /// <summary>
        /// Read once, when the class is first used.
        /// </summary>
        static bool niceJson = AppConfig.StorageNiceJson;
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static void SaveJson<T>(this IStorageManager storage, string key, T obj, Action<JsonSerializerOptions> paramsChangeAction = null)
        {
            // For reference types the default is null; for value types it is the zero value, so
            // saving 0 as an int deletes the file.
            if (EqualityComparer<T>.Default.Equals(obj, default))
            {
                storage.SaveString(key, null);
                return;
            }

            string str;
            try
            {
                var options = JsonUtils.MakeCopy(paramsChangeAction);
                str = niceJson ? JsonUtils.ToNiceJSON((object)obj, options) : JsonUtils.ToJSON((object)obj, options);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error serializing {Type} key: {Key}", typeof(T), key);
                // When serialization fails, nothing is written and any existing file stays as it
                // was.
                return;
            }

            storage.SaveString(key, str);
        }
        
        public static void Save<T>(this IStorageManager storage, string key, T obj, Func<T, string> serializationFnc)
        {
            if (EqualityComparer<T>.Default.Equals(obj, default))
            {
                storage.SaveString(key, null);
                return;
            }

            // Exceptions from serializationFnc are not caught here and reach the caller.
            var str = serializationFnc(obj);
            storage.SaveString(key, str);
        }

        public static T LoadJson<T>(this IStorageManager storage, string key, Action<JsonSerializerOptions> paramsChangeAction = null)
        {
            var str = storage.LoadString(key);
            // A missing, empty or hash-failed file all give default.
            if (string.IsNullOrEmpty(str))
            {
                return default;
            }

            try
            {
                var options = JsonUtils.MakeCopy(paramsChangeAction);
                return JsonUtils.ToObject<T>(str, options);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error deserializing {Type} key: {Key}", typeof(T), key);
                // JSON that cannot be deserialized is moved aside, so the next load finds no file
                // and returns default.
                storage.MoveError(key);
            }

            return default;
        }
        
        public static T Load<T>(this IStorageManager storage, string key, Func<string, T> deserializationFnc)
        {
            var str = storage.LoadString(key);
            if (string.IsNullOrEmpty(str))
            {
                return default;
            }

            try
            {
                return deserializationFnc(str);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error deserializing {Type} key: {Key}", typeof(T), key);
                // As with LoadJson, a value the given function cannot parse is moved aside, and
                // default is returned.
                storage.MoveError(key);
            }

            return default;
        }
    }
}
