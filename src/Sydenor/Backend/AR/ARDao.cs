/*
 * Reads and writes the AR asset list as gzip-compressed JSON and clears AR data from storage.
 * ARDir is storage.Dir/ar, and the list file sits at ARDir/assets_list/assets_data. AssetsDir is
 * instead built from the key returned by StorageManager.CreateKey. LoadAssetsList lets I/O errors
 * propagate to the caller, while SaveAssetsList reports any failure by returning false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using NLog;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Storage;
using SydenorLib.Logging;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using Sydenor.Backend.Utils;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.AR
{
    public class ARDao : BaseDao
    {
        public const string ARKey = "ar";
        public const string AssetsListFileName = "assets_data";
        private const string AssetsDirName = "assets";
        private const string AssetsListDirName = "assets_list";

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public string ARDir => Path.Combine(storage.Dir, ARKey);
        public string AssetsDir => Path.Combine(storage.Dir, AssetsKey);
        public string AssetsListDir => Path.Combine(ARDir, AssetsListDirName);

        public string AssetsListFilePath => Path.Combine(AssetsListDir, AssetsListFileName);
        public static string AssetsKey => StorageManager.CreateKey(ARKey, AssetsDirName);

        /// <summary>
        /// Note here id of assets is dependent of system (Windows, Android, etc...)
        /// </summary>
        public List<ARAssetData> LoadAssetsList(string path = null)
        {
            // A null or empty path falls back to the default list file path.
            if (string.IsNullOrEmpty(path)) // Used for testing
            {
                path = AssetsListFilePath;
            }
            
            string json = null;
            using FileStream fs = File.Open(path, FileMode.Open);
            using GZipStream stream = new GZipStream(fs, CompressionMode.Decompress);
            using StreamReader reader = new StreamReader(stream);
            json = reader.ReadToEnd();

            return JsonUtils.ToObject<List<ARAssetData>>(json);
        }

        /// <summary>
        /// Sync with JsonSerializer.Serialize() in DataGenerator.cs
        /// </summary>
        public bool SaveAssetsList(List<ARAssetData> assets, string path = null)
        {
            // ARDao only converts the assets list to json and saves it;
            // updating files in the storage and checking old files is done elsewhere.

            if (assets == null)
            {
                // A null list returns false without touching disk, whereas an empty list is still
                // written out as a JSON array.
                return false;
            }

            if (string.IsNullOrEmpty(path)) // Used for testing
            {
                path = AssetsListFilePath;
            }

            try
            {
                string parentDir = Path.GetDirectoryName(path);
                // GetDirectoryName returns null for a root path, which counts as a failure here.
                if (parentDir == null)
                {
                    return false;
                }
                
                if (!Directory.Exists(parentDir))
                {
                    // CreateDirectory also creates any missing intermediate directories.
                    Directory.CreateDirectory(parentDir);
                }
                
                // The options object, with its custom converter, is rebuilt on every call and is
                // used only for this serialization.
                JsonSerializerOptions options = new()
                {
                    Converters =
                    {
                        new VectorDataConverterNative()
                    }
                };
                string json = assets.ToNiceJSON(options);

                // FileMode.Create truncates any existing file. Closing the block disposes the
                // writer, gzip stream and file in turn, flushing the compressed data before true
                // is returned.
                using (FileStream fs = File.Open(path, FileMode.Create))
                using (GZipStream stream = new GZipStream(fs, CompressionMode.Compress))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(json);
                }
                
                return true;
            }
            catch (Exception) // This exception catch is to easier test and fix in iOS
            {
                return false;
            }
        }

        public override void RemoveAll()
        {
            // Hands the ar key to the storage layer to delete everything stored under it.
            storage.DeleteAll(ARKey);
        }
    }
}
