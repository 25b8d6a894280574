/*
 * Stores and locates one user's remote projects. Every storage key is built from the user id,
 * "projects", "remote", then a project id and a leaf name, so one instance serves exactly one
 * user. LoadAllProjects takes the subkeys under that remote root as cloud ids and loads each one
 * through LoadProject. Scene, summary, height-profile and project records go through the storage
 * JSON helpers, while GPS data uses its own parser and generator. The Get…Path and Get…Dir methods
 * turn keys into absolute paths by joining them with storage.Dir.
 */
using System.Collections.Generic;
using System.IO;
using NLog;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Serialization;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Storage;
using SydenorLib.AR;
using SydenorLib.Logging;
using Utils.GpsData;

namespace Sydenor.Backend.Project.Remote
{
    public class RemoteProjectsDao : BaseDao
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public const string ARFileName = "ar_data";
        public const string GpsFileName = "gps_data";
        public const string WrongVisibilityFramesFileName = "wrong_visibility_frames";

        public const string ChunksDirName = "chunks";
        public const string ImagesDirName = "images"; 
        private const string ProjectsDirName = "projects";
        private const string RemoteProjectsDirName = "remote";
        private const string OutputARFileName = "ar_data_out";

        /// <summary>
        /// First segment of every key built below, so this value decides whose projects are read,
        /// written and deleted.
        /// </summary>
        private readonly string userId;

        public RemoteProjectsDao(string userId) : base(null)
        {
            this.userId = userId;
        }

        /// <summary>
        /// Absolute form of the same root key that LoadAllProjects enumerates and RemoveAll
        /// deletes.
        /// </summary>
        public string ProjectsDir => Path.Combine(storage.Dir, GetProjectsDirKey());

        public List<RemoteProjectData> LoadAllProjects()
        {
            var subdir = GetProjectsDirKey();
            // Each subkey name is treated as a project's cloud id and passed to LoadProject.
            var ids = storage.GetSubKeys(subdir, false);

            var projects = new List<RemoteProjectData>();

            foreach (var id in ids)
            {
                var project = LoadProject(id);

                // LoadProject gives null for a missing record or a mismatched id, so those entries
                // are left out; with no subkeys the result is an empty list.
                if (project != null)
                {
                    projects.Add(project);
                }
            }

            return projects;
        }

        public RemoteProjectData LoadProject(string cloudId)
        {
            var key = GetProjectDataKey(cloudId);
            var project = storage.LoadJson<RemoteProjectData>(key);

            if (project == null)
            {
                return null;
            }

            // The id stored inside the JSON must equal the key it was found under; on a mismatch
            // the entry is logged, handed to storage.MoveError and skipped by returning null.
            if (project.CloudId != cloudId)
            {
                Log.Error("Load: wrong project ID: {ProjectId}, key: {Key}", project.CloudId, cloudId);
                storage.MoveError(cloudId);
                return null;
            }

            return project;
        }

        public void SaveProject(RemoteProjectData project)
        {
            // The key comes from the project's own CloudId, which is what keeps the id check in
            // LoadProject satisfied on the next load.
            var key = GetProjectDataKey(project.CloudId);
            storage.SaveJson(key, project);
        }

        public void RemoveProject(string cloudId)
        {
            // Deletes the project's directory key, which is the parent of every per-project key
            // built by the helpers below.
            storage.DeleteAll(GetProjectDirKey(cloudId));
        }

        public ARSceneData LoadSceneData(string projectId)
        {
            var key = GetProjectSceneDataKey(projectId);
            return storage.LoadJson<ARSceneData>(key);
        }

        /// <summary>
        /// Load summary data.
        /// </summary>
        public ARSummaryData LoadSummaryData(string projectId)
        {
            var key = GetProjectSummaryDataKey(projectId);
            return storage.LoadJson<ARSummaryData>(key);
        }

        public GpsData LoadModifiedGpsData(string projectId)
        {
            var key = GetModifiedGpsDataKey(projectId);
            // GPS data is not stored as JSON: it is read with GpsParser.Parse here and written
            // with GpsUtils.GenerateGpsFile in SaveModifiedGpsData.
            return storage.Load<GpsData>(key, GpsParser.Parse);
        }

        public void SaveSceneData(string projectId, ARSceneData sceneData)
        {
            var key = GetProjectSceneDataKey(projectId);
            storage.SaveJson(key, sceneData);
        }

        public void SaveSummaryData(string projectId, ARSummaryData summaryData)
        {
            var key = GetProjectSummaryDataKey(projectId);
            storage.SaveJson(key, summaryData);
        }

        public void SaveModifiedGpsData(string projectId, GpsData gpsData)
        {
            var key = GetModifiedGpsDataKey(projectId);
            storage.Save(key, gpsData, GpsUtils.GenerateGpsFile);
        }

        public Dictionary<string, float[]> LoadCustomHeightProfiles(string projectId)
        {
            var key = GetCustomHeightProfileDataKey(projectId);
            return storage.LoadJson<Dictionary<string, float[]>>(key);
        }

        public void SaveCustomHeightProfiles(string projectId, Dictionary<string, float[]> profiles)
        {
            var key = GetCustomHeightProfileDataKey(projectId);
            storage.SaveJson(key, profiles);
        }

        public string SaveOutputARFile(string projectId, ARData data)
        {
            // This is already an absolute path, because ARData writes itself straight to disk
            // instead of going through storage; the path is returned so callers can find the file.
            var key = GetProjectOutputARFilePath(projectId);
            data.SaveToFile(key);
            return key;
        }

        public override void RemoveAll()
        {
            // Deletes the whole remote root for this user, which removes every project at once.
            storage.DeleteAll(GetProjectsDirKey());
        }

        public string GetProjectDir(string projectId)
        {
            return Path.Combine(storage.Dir, GetProjectDirKey(projectId));
        }

        public string GetModifiedGpsFilePath(string projectId)
        {
            // Joins the literal file name "gps.json" to the project directory; this differs from
            // the "gps" key used by LoadModifiedGpsData and SaveModifiedGpsData.
            return Path.Combine(storage.Dir, GetProjectDirKey(projectId), "gps.json");
        }

        public string GetCloudSaveFilePath(string projectId, string testerFireBaseId)
        {
            var path = Path.Combine(storage.Dir, GetProjectDirKey(projectId), "lastcloudsave");
            // A null or empty tester id gives the plain "lastcloudsave" path; otherwise the id is
            // appended after an underscore, so "t1" gives ".../lastcloudsave_t1".
            if (string.IsNullOrEmpty(testerFireBaseId))
            {
                return path;
            }

            return path + "_" + testerFireBaseId;
        }

        public string GetSceneFilePath(string projectId)
        {
            return Path.Combine(storage.Dir, GetProjectDirKey(projectId), "scene.json");
        }

        public string GetSummaryPath(string projectId)
        {
            return Path.Combine(storage.Dir, GetProjectDirKey(projectId), "summary.json");
        }

        public string GetProjectOutputARFilePath(string projectId)
        {
            // Same location SaveOutputARFile writes to.
            return Path.Combine(storage.Dir, GetProjectOutputARFileKey(projectId));
        }

        public string GetChunkFilesDir(string projectId)
        {
            return Path.Combine(storage.Dir, GetChunkFilesDirKey(projectId));
        }

        public string GetImageFilesDir(string projectId)
        {
            return Path.Combine(storage.Dir, GetImageFilesDirKey(projectId));
        }

        private string GetProjectsDirKey()
        {
            // Root key for this user's remote projects; each per-project helper below repeats
            // these segments and then adds the id and a leaf name.
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName);
        }

        private string GetProjectDataKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id, "data");
        }

        private string GetProjectSceneDataKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id, "scene");
        }

        private string GetProjectOutputARFileKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id, OutputARFileName);
        }

        private string GetProjectSummaryDataKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id, "summary");
        }

        private string GetModifiedGpsDataKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id, "gps");
        }

        private string GetProjectDirKey(string id)
        {
            // Key of a project's folder without a leaf, used for deletion and for building
            // absolute paths.
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id);
        }

        private string GetChunkFilesDirKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id, ChunksDirName);
        }

        private string GetImageFilesDirKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id, ImagesDirName);
        }

        private string GetCustomHeightProfileDataKey(string id)
        {
            return StorageManager.CreateUserKey(userId, ProjectsDirName, RemoteProjectsDirName, id,
                "CustomHeightProfiles");
        }
    }
}
