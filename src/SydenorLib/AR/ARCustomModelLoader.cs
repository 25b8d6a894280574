/*
 * Keeps a path-keyed dictionary of model prefabs, each built by CreatePlaceholder the first time
 * its file is requested. GetOrLoadModel fills and reads the dictionary, GetModelAsync wraps it in
 * a completed task, and the two unload methods destroy dictionary entries. The dictionary is
 * static and has no locking, so all callers share the same set of prefabs.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NLog;
using SydenorLib.Logging;
using UnityEngine;

namespace SydenorLib.AR
{
    /// <summary>
    /// Loads the 3D model files of assets and keeps one prefab per file. The model art and its file format are not part
    /// of the scripts: a loaded file becomes a blank placeholder mesh.
    /// </summary>
    public static class ARCustomModelLoader
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        /// <summary>
        /// Keys are the path strings exactly as passed, so two different spellings of the same file
        /// produce two separate prefabs.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>();

        public static GameObject GetOrLoadModel(string filePath, out string error, bool cache = true)
        {
            error = null;
            // A cached model is returned even when cache is false, and in that case error stays
            // null.
            if (Models.TryGetValue(filePath, out var model))
            {
                return model;
            }
            if (!File.Exists(filePath))
            {
                error = $"Model file {filePath} not found";
                Log.Warn(error);
                return null;
            }
            model = CreatePlaceholder(filePath);
            // With cache false the new prefab is not stored, so the unload methods never destroy
            // it; the caller owns it.
            if (cache)
            {
                Models[filePath] = model;
            }
            return model;
        }

        public static Task<GameObject> GetModelAsync(string filePath)
        {
            var model = GetOrLoadModel(filePath, out var error);
            if (model == null)
            {
                // The exception is thrown straight from the call, not stored in a returned task.
                throw new FileNotFoundException(error, filePath);
            }
            return Task.FromResult(model);
        }

        public static Task UnloadAsync(string filePath)
        {
            // Remove returns the model, so it is destroyed only when it was in the cache.
            if (Models.Remove(filePath, out var model))
            {
                Object.Destroy(model);
            }
            return Task.CompletedTask;
        }

        public static Task UnloadAllAndClearAsync()
        {
            foreach (var model in Models.Values)
            {
                Object.Destroy(model);
            }
            // The entries are cleared only after the loop, because removing them inside the
            // foreach would invalidate the enumerator.
            Models.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// ARChunkFormater also uses this, so chunk meshes and asset models share the same
        /// MeshFilter and MeshRenderer layout.
        /// </summary>
        internal static GameObject CreatePlaceholder(string filePath)
        {
            var model = Resources.CreatePrefab(filePath);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = Path.GetFileName(filePath) };
            // a loaded model always comes with its material
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return model;
        }
    }
}
