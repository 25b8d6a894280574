/*
 * Keeps string settings in an in-memory dictionary that can be loaded from and written back to a
 * JSON file. The constructor fills the dictionary from the file if one exists. Reads and writes
 * then act only on memory until Save writes the whole dictionary back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SydenorLib.Logging;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using NLog;

namespace Sydenor.Backend.Storage.KeyValueStorage
{
    /// <summary>
    /// Without a file path, the store lives only in memory and Save does nothing.
    /// </summary>
    public class DictionaryValueStorage : IKeyValueStorage
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private string filePath;
        
        /// <summary>
        /// Protected so that a subclass can replace the whole dictionary with data from its own
        /// source.
        /// </summary>
        protected Dictionary<string, string> keyValues = new Dictionary<string, string>();

        public DictionaryValueStorage(string filePath = null)
        {
            this.filePath = filePath;
            // A missing file is not an error; the store starts empty.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath);
                    keyValues = JsonUtils.ToObject<Dictionary<string, string>>(json);
                }
                catch (Exception e)
                {
                    // On a read or parse failure, the warning is logged and the store keeps its
                    // empty dictionary.
                    Log.Warn(e, "cannot read user setting data from keyvalue json file");
                }
            }
        }

        /// <summary>
        /// Removing a key that is absent does nothing.
        /// </summary>
        public void DeleteKey(string key)
        {
            if (keyValues.ContainsKey(key))
            {
                keyValues.Remove(key);
            }
        }

        /// <summary>
        /// Returns null for an absent key, so a stored null and a missing key look the same.
        /// </summary>
        public string GetString(string key)
        {
            if (keyValues.ContainsKey(key))
            {
                return keyValues[key];
            }
            return null;
        }

        public bool HasKey(string key)
        {
            return keyValues.ContainsKey(key);
        }

        /// <summary>
        /// Overwrites the whole file with the current dictionary; keys deleted in memory vanish
        /// from disk only here.
        /// </summary>
        public virtual void Save()
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                var json = JsonUtils.ToJSON(keyValues);
                File.WriteAllText(filePath, json);
            }
        }

        public void SetString(string key, string value)
        {
            keyValues[key] = value;
        }
    }
}
