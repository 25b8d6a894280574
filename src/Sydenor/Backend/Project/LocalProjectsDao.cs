/*
 * Stores a user's local projects in key-addressed storage under the tree
 * userId/projects/local/{id}. Each project directory holds a JSON file named "prj", the gps, accl
 * and gyro subdirectories, and a "videocut" file. Project JSON goes through the inherited storage
 * object by key. The sensor and cut files are handled as real file paths built from storage.Dir
 * plus the same key layout, so both views must keep the same key shape. Listing works by
 * enumerating the project directories and loading each one whose name is a number.
 */
using System.Collections.Generic;
using System.IO;
using NLog;
using Sydenor.Backend.Storage;
using Sydenor.Backend.Project.Model;
using SydenorLib.Logging;
using Sydenor.Utils;
using static Sydenor.Backend.Storage.StorageManager;
using SydenorLib.Utils;

namespace Sydenor.Backend.Project {
    public class LocalProjectsDao : BaseDao {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private const string ProjectsDirName = "projects";
        private const string LocalProjectsDirName = "local";
        private const string ProjectFileName = "prj";
        private const string GpsFilesDirName = "gps";
        private const string AcclFilesDirName = "accl";
        private const string GyroFilesDirName = "gyro";
        private const string VideoCutFileName = "videocut";

        /// <summary>
        /// Comes first in every key, so one instance only ever reads or deletes that user's
        /// projects.
        /// </summary>
        private readonly string userId;

        public LocalProjectsDao(string userId) : base(null) {
            this.userId = userId;
        }

        /// <summary>
        /// Returns null when nothing is stored under the key. The stored Id must match the
        /// requested id. On a mismatch, for example a file under directory 5 whose JSON says Id 7,
        /// the error is logged, the file is moved aside with MoveError and null is returned.
        /// Callers therefore never receive a project that SaveProject would write under a different
        /// key.
        /// </summary>
        public LocalProjectData LoadProject(int id) {
            string key = GetProjectFileKey(id);
            var prj = storage.LoadJson<LocalProjectData>(key);

            if (prj == null) {
                return null;
            }

            if (prj.Id != id) {
                Log.Error("Load: wrong project ID: {ProjectId}, key: {Key}", prj.Id, key);
                storage.MoveError(key);
                return null;
            }

            return prj;
        }

        /// <summary>
        /// Projects that fail to load or fail the id check are skipped rather than reported.
        /// </summary>
        public List<LocalProjectData> LoadAllProjects() {
            string dirKey = GetProjectsDirKey();
            var allProjects = new List<LocalProjectData>();
            var prjDirs = storage.GetSubKeys(dirKey, false);
            foreach (string prjDirName in prjDirs) {
                // Only numeric directory names are treated as project ids: "12" loads project 12,
                // while "tmp" is ignored.
                if (int.TryParse(prjDirName, out int prjId)) {
                    LocalProjectData data = LoadProject(prjId);
                    if (data != null) {
                        allProjects.Add(data);
                    }
                }
            }

            return allProjects;
        }

        public void SaveProject(LocalProjectData project) {
            string key = GetProjectFileKey(project.Id);
            storage.SaveJson(key, project);
        }

        /// <summary>
        /// The project-file key builder is passed as a function, and the storage picks the free id
        /// from the keys that function produces.
        /// </summary>
        public int FindNewProjectId() {
            return storage.FindNewKey(GetProjectFileKey);
        }

        /// <summary>
        /// Deletes the whole project directory key, so the prj file, all three sensor
        /// subdirectories and the videocut file go together.
        /// </summary>
        public void RemoveProject(int id) {
            string key = GetProjectDirKey(id);
            storage.DeleteAll(key);
        }

        /// <summary>
        /// Deletes every local project of this user. Other users' keys are under a different userId
        /// and are not touched.
        /// </summary>
        public override void RemoveAll() {
            storage.DeleteAll(GetProjectsDirKey());
        }

        /// <summary>
        /// Checks the real file system path built from storage.Dir, not the storage key API.
        /// </summary>
        public bool ContainsGpsFile(int projectId, string gpsFileName) {
            string path = GetGpsFilePath(projectId, gpsFileName);
            return File.Exists(path);
        }

        public bool ContainsAcclFile(int projectId, string acclFileName) {
            string path = GetAcclFilePath(projectId, acclFileName);
            return File.Exists(path);
        }

        public bool ContainsGyroFile(int projectId, string gyroFileName) {
            string path = GetGyroFilePath(projectId, gyroFileName);
            return File.Exists(path);
        }

        public void RemoveGpsFile(int projectId, string gpsFileName) {
            string path = GetGpsFilePath(projectId, gpsFileName);
            path.DeleteFile();
        }

        public void RemoveAcclFile(int projectId, string acclFileName) {
            string path = GetAcclFilePath(projectId, acclFileName);
            path.DeleteFile();
        }

        public void RemoveGyroFile(int projectId, string gyroFileName) {
            string path = GetGyroFilePath(projectId, gyroFileName);
            path.DeleteFile();
        }

        /// <summary>
        /// The path is storage.Dir, then the gps key for the project, then the given file name. The
        /// file name is appended as given, so it should be a bare name.
        /// </summary>
        public string GetGpsFilePath(int projectId, string gpsFileName) {
            return Path.Combine(storage.Dir, GetGpsFilesDirKey(projectId), gpsFileName);
        }

        public string GetAcclFilePath(int projectId, string acclFileName) {
            return Path.Combine(storage.Dir, GetAcclFilesDirKey(projectId), acclFileName);
        }

        public string GetGyroFilePath(int projectId, string gyroFileName) {
            return Path.Combine(storage.Dir, GetGyroFilesDirKey(projectId), gyroFileName);
        }

        /// <summary>
        /// The videocut file sits directly in the project directory, so RemoveProject also removes
        /// it.
        /// </summary>
        public string GetVideoCutDataFilePath(int projectId) {
            return Path.Combine(storage.Dir, GetProjectDirKey(projectId), VideoCutFileName);
        }
        public void RemoveVideoCutDataFile(int projectId) {
            GetVideoCutDataFilePath(projectId).DeleteFile();
        }

        /// <summary>
        /// The ids and names are passed to CreateUserKey in the order userId, projects, local, id,
        /// sub-item. Every key builder below follows that order, and LoadAllProjects relies on the
        /// id segment sitting directly under this key.
        /// </summary>
        private string GetProjectsDirKey() {
            return CreateUserKey(userId, ProjectsDirName, LocalProjectsDirName);
        }

        private string GetProjectDirKey(int id) {
            return CreateUserKey(userId, ProjectsDirName, LocalProjectsDirName, id);
        }

        private string GetGpsFilesDirKey(int id) {
            return CreateUserKey(userId, ProjectsDirName, LocalProjectsDirName, id, GpsFilesDirName);
        }

        private string GetAcclFilesDirKey(int id) {
            return CreateUserKey(userId, ProjectsDirName, LocalProjectsDirName, id, AcclFilesDirName);
        }

        private string GetGyroFilesDirKey(int id) {
            return CreateUserKey(userId, ProjectsDirName, LocalProjectsDirName, id, GyroFilesDirName);
        }

        private string GetProjectFileKey(int id) {
            return CreateUserKey(userId, ProjectsDirName, LocalProjectsDirName, id, ProjectFileName);
        }
    }
}
