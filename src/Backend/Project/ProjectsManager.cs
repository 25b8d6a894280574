using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.Auth;
using Sydenor.Backend.Project.Analytics;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.Remote;
using SydenorLib.Logging;
using SydenorLib.Utils;
using SydenorLib.Utils.Threading;

namespace Sydenor.Backend.Project
{
    /// <summary>
    /// Local projects of the logged user: one shared instance per project, so that screens holding a project
    /// and the calls that change it (AddVideoFile, RemoveVideoFile) see the same object.
    /// </summary>
    [UsedImplicitly]
    public class ProjectsManager
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private const string InvalidNameCharacters = "<>:\"/\\|?*";

        private readonly ILoginManager loginManager;
        private readonly IProjectAnalyticsEventManager analytics;
        private readonly Dictionary<int, UploadState> uploads = new Dictionary<int, UploadState>();

        private LocalProjectsDao dao;
        private string daoUserId;
        private Dictionary<int, LocalProjectData> projects;

        public ProjectsManager(ILoginManager loginManager, IProjectAnalyticsEventManager analytics)
        {
            this.loginManager = loginManager;
            this.analytics = analytics;
        }

        private LocalProjectsDao Dao
        {
            get
            {
                string userId = loginManager.LoggedUserFirebaseUid;
                if (dao == null || userId != daoUserId)
                {
                    dao = new LocalProjectsDao(userId);
                    daoUserId = userId;
                    projects = null;
                }

                return dao;
            }
        }

        private Dictionary<int, LocalProjectData> Projects
        {
            get
            {
                var currentDao = Dao;
                return projects ??= currentDao.LoadAllProjects().ToDictionary(p => p.Id);
            }
        }

        public LocalProjectData CreateProject(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidProjectNameException("Project name cannot be empty.", InvalidProjectNameErrorCode.NameIsEmpty);
            }

            if (name.Any(c => char.IsControl(c) || InvalidNameCharacters.IndexOf(c) >= 0))
            {
                throw new InvalidProjectNameException($"Project name cannot contain any of these characters: {InvalidNameCharacters}",
                    InvalidProjectNameErrorCode.NameContainsInvalidCharacter);
            }

            if (Projects.Values.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidProjectNameException($"Project \"{name}\" already exists.", InvalidProjectNameErrorCode.NameIsAlreadyUsed);
            }

            var now = DateTimeOffset.Now;
            var project = new LocalProjectData
            {
                Id = Dao.FindNewProjectId(),
                Name = name,
                CreatedAt = now,
                UpdatedAt = now,
                CutFileUploadStatus = new ProjectFileUploadStatus()
            };
            Projects.Add(project.Id, project);
            Dao.SaveProject(project);
            Log.Info("Project {ProjectId} created: {Name}", project.Id, name);
            analytics.SendProjectCreatedEventAsync(name).AsyncCall();
            return project;
        }

        [CanBeNull]
        public LocalProjectData GetLocalProject(int id)
        {
            return Projects.GetValueOrDefault(id);
        }

        public IEnumerable<LocalProjectData> GetAllLocalProjects()
        {
            return Projects.Values.ToList();
        }

        [CanBeNull]
        public LocalProjectData FindByCloudId(string cloudId)
        {
            return string.IsNullOrEmpty(cloudId) ? null : Projects.Values.FirstOrDefault(p => p.CloudId == cloudId);
        }

        public void SaveProject(LocalProjectData project)
        {
            project.UpdatedAt = DateTimeOffset.Now;
            Projects[project.Id] = project;
            Dao.SaveProject(project);
        }

        public void RemoveLocalProject(int id)
        {
            AbortUpload(id);
            Projects.Remove(id);
            Dao.RemoveProject(id);
            Log.Info("Project {ProjectId} removed", id);
        }

        public static string GetGpsFileNameFromVideoPath(string videoPath)
        {
            return GetFileNameFromVideoPath(videoPath, ".gpx");
        }

        public static string GetGyroFileNameFromVideoPath(string videoPath)
        {
            return GetFileNameFromVideoPath(videoPath, ".csv");
        }

        // Two cameras give the same names (GX010001.MP4), so the name carries a hash of the full path.
        private static string GetFileNameFromVideoPath(string videoPath, string extension)
        {
            return Path.GetFileNameWithoutExtension(videoPath) + "_" + SimpleHasher.HashUtf8(Path.GetFullPath(videoPath)).Substring(0, 8) + extension;
        }

        /// <summary>
        /// A cheap fingerprint of a video file (size and last write time); it is checked every second while a
        /// project is open, so the content of a multi-gigabyte file is not read.
        /// </summary>
        public static string GetVideoFileHash(string videoPath)
        {
            var info = new FileInfo(videoPath);
            return SimpleHasher.HashUtf8(info.Length + "|" + info.LastWriteTimeUtc.Ticks);
        }

        public string GetGpsFilePath(int projectId, string gpsFileName)
        {
            return Dao.GetGpsFilePath(projectId, gpsFileName);
        }

        public string GetGyroFilePath(int projectId, string gyroFileName)
        {
            return Dao.GetGyroFilePath(projectId, gyroFileName);
        }

        public List<string> GetGyroFilePaths(int projectId)
        {
            var project = GetLocalProject(projectId);
            if (project == null)
            {
                return new List<string>();
            }

            return project.VideoFiles
                .Where(v => !string.IsNullOrEmpty(v.GyroFileName) && Dao.ContainsGyroFile(projectId, v.GyroFileName))
                .Select(v => Dao.GetGyroFilePath(projectId, v.GyroFileName))
                .ToList();
        }

        public string GetVideoCutDataFilePath(int projectId)
        {
            return Dao.GetVideoCutDataFilePath(projectId);
        }

        /// <summary>Adding or removing a video changes the joined timeline, so the cut is reset.</summary>
        public void AddVideoFile(int projectId, LocalProjectVideoData videoData)
        {
            var project = GetLocalProject(projectId) ?? throw new ArgumentException($"Unknown project {projectId}");
            project.VideoFiles.Add(videoData);
            ResetCutData(projectId);
            SaveProject(project);
        }

        public void RemoveVideoFile(int projectId, int index)
        {
            var project = GetLocalProject(projectId) ?? throw new ArgumentException($"Unknown project {projectId}");
            var videoData = project.VideoFiles[index];
            if (!string.IsNullOrEmpty(videoData.GpsFileName))
            {
                Dao.RemoveGpsFile(projectId, videoData.GpsFileName);
            }

            if (!string.IsNullOrEmpty(videoData.GyroFileName))
            {
                Dao.RemoveGyroFile(projectId, videoData.GyroFileName);
            }

            project.VideoFiles.RemoveAt(index);
            ResetCutData(projectId);
            SaveProject(project);
        }

        public VideoFileCheckResult CheckVideoFile(int projectId, int index)
        {
            var videoData = GetLocalProject(projectId).VideoFiles[index];
            if (!File.Exists(videoData.VideoFilePath))
            {
                return VideoFileCheckResult.VideoFileNotExist;
            }

            if (GetVideoFileHash(videoData.VideoFilePath) != videoData.VideoFileHash)
            {
                return VideoFileCheckResult.VideoFileChanged;
            }

            if (string.IsNullOrEmpty(videoData.GpsFileName) || !Dao.ContainsGpsFile(projectId, videoData.GpsFileName))
            {
                return VideoFileCheckResult.GpsFileNotExist;
            }

            return VideoFileCheckResult.OK;
        }

        public bool CheckVideoFilesStateAny(int projectId, VideoFileCheckResult state)
        {
            var project = GetLocalProject(projectId);
            return project != null && Enumerable.Range(0, project.VideoFiles.Count).Any(i => CheckVideoFile(projectId, i) == state);
        }

        public bool SomeFilesMissing(int projectId)
        {
            return CheckVideoFilesStateAny(projectId, VideoFileCheckResult.VideoFileNotExist)
                   || CheckVideoFilesStateAny(projectId, VideoFileCheckResult.GpsFileNotExist);
        }

        public void ResetCutData(int projectId)
        {
            Dao.RemoveVideoCutDataFile(projectId);
        }

        public bool IsProjectUploading(int projectId)
        {
            lock (uploads)
            {
                return uploads.ContainsKey(projectId);
            }
        }

        public void GetProjectUploadStatus(int projectId, out long uploaded, out long total)
        {
            lock (uploads)
            {
                uploads.TryGetValue(projectId, out var upload);
                uploaded = upload?.Uploaded ?? 0;
                total = upload?.Total ?? 0;
            }
        }

        public void AbortUpload(int projectId)
        {
            lock (uploads)
            {
                if (uploads.Remove(projectId, out var upload))
                {
                    Log.Info("Upload of project {ProjectId} aborted", projectId);
                    upload.Cancellation.Cancel();
                }
            }
        }

        /// <summary>Local time of the project's last cloud save, DateTime.MinValue when there is none.</summary>
        public DateTime GetCloudSaveTime(string cloudId)
        {
            return IoC.Get<RemoteProjectsManager>().GetCloudSaveFileTimestamp(cloudId);
        }

        /// <summary>A running upload (filled by the submit step); the Projects screen shows its progress.</summary>
        private class UploadState
        {
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public long Uploaded;
            public long Total;
        }
    }
}
