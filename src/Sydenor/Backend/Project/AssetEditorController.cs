/*
 * Keeps two lists of asset entries: a baseline loaded once from the assets manager, and an
 * editable admin list that the editing methods change. Entries are addressed by their Index field,
 * not by list position, and adding or deleting an entry does not renumber the others. ImportAssets
 * replaces the admin list from the prod list file in the Admin directory and marks entries whose
 * AssetUrl is absent from the baseline as new; ExportAdminAssets writes the admin list to both the
 * dev and the prod file. InitOnce has to complete before ImportAssets or ResetAdminAssetData,
 * because both read the baseline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Sydenor.Backend.AR;
using NLog;
using Sydenor.Backend.AR.Model;
using Caliburn.Micro;
using Sydenor.Backend.Storage;
using SydenorLib.Logging;


namespace Sydenor.Backend.Project
{
    public class AssetEditorController
    {
        public const int ThumbnailSize = 512;
        
        private const string AdminDirectory = "Admin";
        private const string ThumbnailExportDirectory = "AssetThumbnails";
        private const string AssetListDataFileDev = "ugc_models_dev";
        private const string AssetListDataFileProd = "ugc_models_prod";
        
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private readonly IStorageManager storageManager = IoC.Get<IStorageManager>();
        
        /// <summary>
        /// The editable list, returned by GetAssetList and changed by the add, duplicate, update
        /// and delete methods.
        /// </summary>
        private List<AssetDataAdmin> adminAssets = new List<AssetDataAdmin>();
        private readonly ARAssetsManager assetsManager = IoC.Get<ARAssetsManager>();
        /// <summary>
        /// The baseline list, which stays null until InitOnce succeeds.
        /// </summary>
        private List<AssetDataAdmin> assets;

        /// <summary>
        /// Renders the thumbnail to a PNG file and returns its bytes, or returns null when the
        /// texture or the entry is missing or the write fails.
        /// </summary>
        public byte[] SaveThumbnail(RenderTexture thumbnail, int index)
        {
            if (thumbnail == null)
            {
                Log.Error("RenderTexture is not initialized.");
                return null;
            }

            var dataEntry = GetAssetData(index);
            if (dataEntry == null)
            {
                Log.Error($"No data for index {index}.");
                return null;
            }

            PopulateLocalThumbnailPath(dataEntry);
            EnsureDirectoryExists(dataEntry.ThumbnailLocalPath);

            // ReadPixels copies from RenderTexture.active, so the thumbnail is made active for the
            // read and the previously active texture is restored afterwards.
            var active = RenderTexture.active;
            RenderTexture.active = thumbnail;
            var texture = new Texture2D(thumbnail.width, thumbnail.height, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, thumbnail.width, thumbnail.height), 0, 0);
            texture.Apply();
            RenderTexture.active = active;

            var bytes = texture.EncodeToPNG();

            try
            {
                File.WriteAllBytes(dataEntry.ThumbnailLocalPath, bytes);
                Debug.Log("Thumbnail saved to: " + dataEntry.ThumbnailLocalPath);
            }
            catch (System.Exception ex)
            {
                Log.Error("Failed to save thumbnail: " + ex.Message);
                return null;
            }

            UnityEngine.Object.Destroy(texture);
            return bytes;
        }

        private void PopulateLocalThumbnailPath(AssetDataAdmin data)
        {
            // The PNG is named after the last segment of AssetUrl; for example, an AssetUrl ending
            // in "/chair.bundle" gives "chair.bundle.png".
            string thumbnailFilename = Path.GetFileName(data.Data.AssetUrl) + ".png";
            data.ThumbnailLocalPath = GetThumbnailExportPath(thumbnailFilename);
        }

        public async Task InitOnce(CancellationToken ct)
        {
            // Returns early once the baseline is loaded; after a failed load the baseline stays
            // null, so a later call tries again.
            if (assets != null)
                return;

            try
            {
                var rawAllAssets = await assetsManager.LoadDataAndPathSync(ct);
                assets = AssetDataAdmin.Create(rawAllAssets);
                // The admin entries start as a renumbered copy that shares the baseline's Data
                // objects.
                adminAssets = AssetDataAdmin.Copy(assets);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
        
        /// <summary>
        /// Declared async void, so callers cannot await completion; exceptions are caught and
        /// logged here instead of being propagated.
        /// </summary>
        public async void ImportAssets(CancellationToken ct)
        {
            try
            {
                string filepath = GetAdminAssetListPath(AssetListDataFileProd);
                if (File.Exists(filepath))
                {
                    var res = await assetsManager.LoadDataAndPathSync(ct, filepath);
                    // Each entry gets its list position as Index, and IsNew is true when no
                    // baseline entry has the same AssetUrl.
                    adminAssets = res.Select((t, i) => new AssetDataAdmin
                    {
                        Data = new ARAssetData(t.Item1),
                        BundlePath = t.Item2,
                        Index = i,
                        IsNew = !assets.Exists(d => d.Data.AssetUrl == t.Item1.AssetUrl),
                    }).ToList();
                    adminAssets.ForEach(PopulateLocalThumbnailPath);
                }
                else
                {
                    // Without a prod list file, the admin list falls back to a copy of the
                    // baseline.
                    ResetAdminAssetData();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public void ExportAdminAssets()
        {
            var selectedAssets = adminAssets.Select(t => t.Data).ToList();
            // The same list is written to both the dev and the prod file.
            assetsManager.SaveAssetsList(selectedAssets, GetAdminAssetListPath(AssetListDataFileDev));
            assetsManager.SaveAssetsList(selectedAssets, GetAdminAssetListPath(AssetListDataFileProd));
        }

        public void ResetAdminAssetData()
        {
            adminAssets = AssetDataAdmin.Copy(assets);
        }

        public List<AssetDataAdmin> GetAssetList()
        {
            // Returns the live list, so changes made by the caller change the controller's state.
            return adminAssets;
        }
        private static void EnsureDirectoryExists(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
        
        /// <summary>
        /// Returns null when no entry has this Index.
        /// </summary>
        public AssetDataAdmin GetAssetData(int index)
        {
            return adminAssets.FirstOrDefault(d => d.Index == index);
        }

        /// <summary>
        /// Builds the path from the storage directory, the Admin and AssetThumbnails segments and
        /// the file name, using StorageManager.CreateKey.
        /// </summary>
        private string GetThumbnailExportPath(string filename)
        {
            return StorageManager.CreateKey(storageManager.Dir, AdminDirectory, ThumbnailExportDirectory, filename);
        }
        
        private string GetAdminAssetListPath(string filename)
        {
            return StorageManager.CreateKey(storageManager.Dir, AdminDirectory, filename);
        }
        
        public bool UpdateAssetData(ARAssetData data, int index)
        {
            var entry = adminAssets.FindIndex(d => d.Index == index);
            if (entry == -1)
                return false;

            // Replaces the Data reference, so baseline entries that share the old object are not
            // changed.
            adminAssets[entry].Data = data;
            return true;
        }

        public int AddEmptyAsset(string mainTag)
        {
            // The new Index is one above the current maximum, or 0 for an empty list because of
            // DefaultIfEmpty(-1); for indices {0, 3} it is 4.
            var empty = new AssetDataAdmin
            {
                Data = new ARAssetData()
                {
                    Tags = string.IsNullOrEmpty(mainTag) ? new List<string>() :  new List<string>(){mainTag}
                },
                Index = adminAssets.Select(d => d.Index).DefaultIfEmpty(-1).Max() + 1,
                IsNew = true
            };
            adminAssets.Add(empty);
            return empty.Index;
        }

        public AssetDataAdmin DuplicateAsset(int index)
        {
            var original = adminAssets.FirstOrDefault(d => d.Index == index);
            if (original == null)
                return null;

            // Max never sees an empty list here, because the original was found.
            var copy = AssetDataAdmin.Create((original.Data, original.BundlePath), adminAssets.Max(d => d.Index) + 1);

            // The base name is the original name without a trailing space and digits: "Chair 02"
            // gives "Chair", while "Chair2" stays "Chair2".
            string baseName = Regex.Match(original.Data.Name, @"^(.*?)(?: (\d+))?$").Groups[1].Value;
            // Finds the highest numeric suffix among names made of the base name, a space and
            // digits; with "Chair", "Chair 02" and "Chair 05" present, it is 5.
            int maxSuffix = adminAssets
                .Select(d => d.Data.Name)
                .Where(name => name.StartsWith(baseName))
                .Select(name => Regex.Match(name, "^" + Regex.Escape(baseName) + @" (\d+)$"))
                .Where(m => m.Success)
                .Select(m => int.TryParse(m.Groups[1].Value, out int n) ? n : 0)
                .DefaultIfEmpty(0)
                .Max();

            // Pads the suffix to two digits, so the example above gives "Chair 06", and a suffix
            // of 100 prints as "100".
            copy.Data.Name = $"{baseName} {maxSuffix + 1:D2}";
            adminAssets.Add(copy);

            return copy;
        }

        public ARAssetDataValidity Validate(int index)
        {
            var data = GetAssetData(index);
            if (data == null)
                return null;
            
            // Returns null when no entry has the index.
            return Validate(data);
        }
        
        private ARAssetDataValidity Validate(AssetDataAdmin data)
        {
            ARAssetDataValidity val = new ARAssetDataValidity();
            // A name or URL counts as Duplicate only when it is non-empty and another entry with a
            // different Index has the same value; empty values count as Valid.
            val.Name = NameExists(data) ? ARAssetDataValidationState.Duplicate : ARAssetDataValidationState.Valid;
            val.AssetUrl = AssetUrlExists(data) ? ARAssetDataValidationState.Duplicate : ARAssetDataValidationState.Valid;
            return val;
        }

        public bool DeleteAsset(int index)
        {
            var pos = adminAssets.FindIndex(d => d.Index == index);
            if (pos == -1)
                return false;
            
            // The other entries keep their Index, so gaps can appear in the numbering.
            adminAssets.RemoveAt(pos);
            
            return true;
        }

        private bool NameExists(AssetDataAdmin data)
        {
            return !string.IsNullOrEmpty(data.Data.Name) && adminAssets.Any(d => d.Data.Name == data.Data.Name && data.Index != d.Index);
        }
        
        private bool AssetUrlExists(AssetDataAdmin data)
        {
            return !string.IsNullOrEmpty(data.Data.AssetUrl) && adminAssets.Any(d => d.Data.AssetUrl == data.Data.AssetUrl && data.Index != d.Index);
        }
    }
}
