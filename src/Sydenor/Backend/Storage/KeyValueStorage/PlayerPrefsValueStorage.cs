/*
 * Keeps the key-value dictionary as one JSON string inside Unity PlayerPrefs instead of a file. It
 * loads that entry on construction and on Save serializes the dictionary, then queues the
 * PlayerPrefs write onto the UI thread.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using SydenorLib.Logging;
using UnityEngine;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using NLog;

namespace Sydenor.Backend.Storage.KeyValueStorage
{
    public class PlayerPrefsValueStorage : DictionaryValueStorage
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private const string DataRootName = "data_root";

        /// <summary>
        /// Calls the base constructor without a path, so the base reads no file.
        /// </summary>
        public PlayerPrefsValueStorage() : base()
        {
            if (PlayerPrefs.HasKey(DataRootName))
            {
                try
                {
                    var json = PlayerPrefs.GetString(DataRootName);
                    keyValues = JsonUtils.ToObject<Dictionary<string, string>>(json);
                }
                catch (Exception e)
                {
                    // A corrupt entry is logged, and the store starts empty.
                    Log.Warn(e, "cannot read storage data from playperfs");
                }
            }
        }
        
        void SaveDataOnUIThread(string data)
        {
            PlayerPrefs.SetString(DataRootName, data);
            PlayerPrefs.Save();
        }
        
        public override void Save()
        {
            // Serializing here, before dispatch, fixes the saved content at call time; later edits
            // to the dictionary are not part of this write.
            var data = JsonUtils.ToJSON(keyValues);
            // Unity's PlayerPrefs API is meant to be called from the main thread, so the write is
            // queued there and Save returns before it runs.
            Execute.BeginOnUIThread(() =>
            {
                SaveDataOnUIThread(data);
            });
        }
    }
}
