/*
 * Keeps the logged user's local projects in a dictionary loaded lazily from a per-user DAO. Each
 * change is made in memory and then written through SaveProject, which stamps UpdatedAt.
 * Submission registers an UploadState under a lock on uploads. It creates the server task if the
 * project has none, then starts a background upload. That upload fetches a signed URL per
 * unfinished file, PUTs the file through the Videos queue, marks it complete and saves the
 * project. UploadContent adds the bytes sent to the shared state that GetProjectUploadStatus
 * reads, and EndUpload or AbortUpload remove the entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.Api;
using Sydenor.Backend.Auth;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Project.Analytics;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Project.VideoEditing;
using Sydenor.Backend.Project.VideoStability;
using Sydenor.Backend.Settings;
using Sydenor.UI.Analytics;
using Sydenor.Utils;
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

        /// <summary>
        /// Checked with IndexOf in CreateProject, together with every control character.
        /// </summary>
        private const string InvalidNameCharacters = "<>:\"/\\|?*";
        /// <summary>
        /// Resource name the cut file is uploaded under, asked for when fetching its signed URL.
        /// </summary>
        private const string CutFileResourceName = "videocut";
        /// <summary>
        /// One MiB: the read buffer of UploadContent and the FileStream buffer of UploadFile.
        /// </summary>
        private const int UploadBufferSize = 1 << 20;

        private readonly ILoginManager loginManager;
        private readonly IProjectAnalyticsEventManager analytics;
        /// <summary>
        /// Keyed by project id and guarded by lock(uploads). TrySubmitProjectAsync refuses while
        /// any entry exists, so it holds at most one entry.
        /// </summary>
        private readonly Dictionary<int, UploadState> uploads = new Dictionary<int, UploadState>();

        /// <summary>
        /// dao, daoUserId and projects form one cache, reset together by the Dao getter.
        /// </summary>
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
                // A changed uid means another user: a new DAO is built and the project cache is
                // dropped, so the next Projects read loads that user's projects.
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
                // Dao is read first because it may reset projects to null. Testing projects before
                // calling Dao would keep the previous user's cache.
                var currentDao = Dao;
                // ToDictionary throws if two stored projects share an id.
                return projects ??= currentDao.LoadAllProjects().ToDictionary(p => p.Id);
            }
        }

        public LocalProjectData CreateProject(string name)
        {
            // "  Ride " becomes "Ride"; a null name stays null and fails the empty check.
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

            // The comparison ignores case, so "Ride" and "RIDE" clash.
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
            // Dictionary.Add throws if the id is already cached, before anything is saved.
            Projects.Add(project.Id, project);
            Dao.SaveProject(project);
            Log.Info("Project {ProjectId} created: {Name}", project.Id, name);
            // The analytics event is started without waiting for it.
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
            // A copy, so callers can enumerate while projects are added or removed.
            return Projects.Values.ToList();
        }

        [CanBeNull]
        public LocalProjectData FindByCloudId(string cloudId)
        {
            // A null or empty cloud id returns null instead of matching a project that has no
            // CloudId.
            return string.IsNullOrEmpty(cloudId) ? null : Projects.Values.FirstOrDefault(p => p.CloudId == cloudId);
        }

        public void SaveProject(LocalProjectData project)
        {
            project.UpdatedAt = DateTimeOffset.Now;
            // The indexer adds or replaces, so saving a project that is not cached adds it.
            Projects[project.Id] = project;
            Dao.SaveProject(project);
        }

        public void RemoveLocalProject(int id)
        {
            // A running upload of the project is cancelled before the project is dropped.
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
            // "C:\\a\\GX010001.MP4" gives "GX010001_" plus the first 8 characters of the path hash
            // plus ".gpx". The full path is resolved first, so a relative path depends on the
            // current directory.
            return Path.GetFileNameWithoutExtension(videoPath) + "_" + SimpleHasher.HashUtf8(Path.GetFullPath(videoPath)).Substring(0, 8) + extension;
        }

        /// <summary>
        /// A cheap fingerprint of a video file (size and last write time); it is checked every second while a
        /// project is open, so the content of a multi-gigabyte file is not read.
        /// </summary>
        public static string GetVideoFileHash(string videoPath)
        {
            var info = new FileInfo(videoPath);
            // Only the length and the write time, joined by "|", go into the hash. FileInfo.Length
            // throws for a missing file, which CheckVideoFile rules out with File.Exists first.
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

            // Videos whose gyro file is not in the project's storage are left out silently.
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
            // An unknown id throws here, where GetLocalProject would return null.
            var project = GetLocalProject(projectId) ?? throw new ArgumentException($"Unknown project {projectId}");
            project.VideoFiles.Add(videoData);
            // The cut file is removed before the project is saved with its new video list.
            ResetCutData(projectId);
            SaveProject(project);
        }

        public void RemoveVideoFile(int projectId, int index)
        {
            var project = GetLocalProject(projectId) ?? throw new ArgumentException($"Unknown project {projectId}");
            // An index out of range throws before any file is removed.
            var videoData = project.VideoFiles[index];
            if (!string.IsNullOrEmpty(videoData.GpsFileName))
            {
                // The video's GPS and gyro copies are removed before its entry is taken out of the
                // list.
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
            // The order decides the result: a missing video wins over a changed one, and both win
            // over a missing GPS file.
            if (!File.Exists(videoData.VideoFilePath))
            {
                return VideoFileCheckResult.VideoFileNotExist;
            }

            if (GetVideoFileHash(videoData.VideoFilePath) != videoData.VideoFileHash)
            {
                return VideoFileCheckResult.VideoFileChanged;
            }

            // A video without a GPS file name counts as having no GPS file.
            if (string.IsNullOrEmpty(videoData.GpsFileName) || !Dao.ContainsGpsFile(projectId, videoData.GpsFileName))
            {
                return VideoFileCheckResult.GpsFileNotExist;
            }

            return VideoFileCheckResult.OK;
        }

        public bool CheckVideoFilesStateAny(int projectId, VideoFileCheckResult state)
        {
            var project = GetLocalProject(projectId);
            // Checks the videos in order and stops at the first match; an unknown project gives
            // false.
            return project != null && Enumerable.Range(0, project.VideoFiles.Count).Any(i => CheckVideoFile(projectId, i) == state);
        }

        public bool SomeFilesMissing(int projectId)
        {
            // A video whose fingerprint changed does not count as missing.
            return CheckVideoFilesStateAny(projectId, VideoFileCheckResult.VideoFileNotExist)
                   || CheckVideoFilesStateAny(projectId, VideoFileCheckResult.GpsFileNotExist);
        }

        public void ResetCutData(int projectId)
        {
            Dao.RemoveVideoCutDataFile(projectId);
        }

        public enum SubmitResult
        {
            Success,
            TooManyProjects,
            UploadFailed
        }

        public Task<ProjectValidationReport> ValidateProjectAsync(int projectId, VideoStabilityAnalyzer stabilityAnalyzer)
        {
            return ProjectSubmitValidator.ValidateProjectAsync(this, projectId, stabilityAnalyzer, IoC.Get<IUiAnalyticsManager>());
        }

        /// <summary>
        /// Creates the project's task on the server (once: a project that has its CloudId already resumes) and starts
        /// uploading its videos, GPX files and cut file in the background; files uploaded before are not sent again.
        /// Returns when the upload has started; the Projects screen shows its progress. Only one project uploads at a time.
        /// </summary>
        public async Task<SubmitResult> TrySubmitProjectAsync(LocalProjectData project, ProjectValidationReport report)
        {
            // Made before the lock so the same instance can be stored and later compared by
            // EndUpload.
            var upload = new UploadState();
            lock (uploads)
            {
                // Any running upload refuses the submit, including one of this same project.
                if (uploads.Count > 0)
                {
                    Log.Info("Project {ProjectId} not submitted: project {Uploading} is being uploaded", project.Id, uploads.Keys.First());
                    return SubmitResult.TooManyProjects;
                }

                uploads.Add(project.Id, upload);
            }

            try
            {
                var requestManager = IoC.Get<HttpRequestManager>();
                var cutData = LoadCutData(project.Id);
                // An empty CloudId means the server has no task yet; a resumed submit skips
                // creating it.
                if (string.IsNullOrEmpty(project.CloudId))
                {
                    // Metadata comes from the first video only. A project with no videos throws
                    // here and ends as UploadFailed.
                    var mp4Reader = new MP4MetadataReader(project.VideoFiles[0].VideoFilePath);
                    project.CloudId = await new CreateProjectApiGatewayOperation(report, project, cutData, mp4Reader, AppConfig.Version,
                            upload.Cancellation.Token)
                        .SendAsync(requestManager, QueueId.ServiceRequests);
                    // An abort during the create call leaves CloudId set on the in-memory project
                    // but unsaved, and the catch below returns UploadFailed.
                    upload.Cancellation.Token.ThrowIfCancellationRequested();
                    SaveProject(project);
                    Log.Info("Project {ProjectId} submitted as task {CloudId}", project.Id, project.CloudId);
                }
                else
                {
                    Log.Info("Project {ProjectId} resumes its upload to task {CloudId}", project.Id, project.CloudId);
                }

                var files = GetUploadFiles(project, cutData);
                lock (uploads)
                {
                    // Uploaded starts at the size of files already completed. With files of 100,
                    // 50 and 1 bytes where the first is done, it starts at Uploaded 100 of Total
                    // 151.
                    upload.Total = files.Sum(f => f.Size);
                    upload.Uploaded = files.Where(f => f.Status.Completeted).Sum(f => f.Size);
                }

                // Started without awaiting, so Success means the upload began. Later failures only
                // end the upload and do not change this result.
                UploadFilesAsync(project, files, upload, requestManager).AsyncCall(name: "project upload", context: project.Id);
                return SubmitResult.Success;
            }
            catch (Exception e)
            {
                // Removes only this attempt's state; after an abort it finds nothing to remove.
                EndUpload(project.Id, upload);
                // A 429 from the server is reported as too many projects, not as a failure.
                if (e is BaseWrongApiResponseException { HttpStatusCode: HttpStatusCode.TooManyRequests })
                {
                    Log.Info("Project {ProjectId} not submitted: the server has too many projects of the user", project.Id);
                    return SubmitResult.TooManyProjects;
                }

                Log.Error(e, "Project {ProjectId} could not be submitted", project.Id);
                return SubmitResult.UploadFailed;
            }
        }

        private VideoCutData LoadCutData(int projectId)
        {
            var analytics = IoC.Get<IUiAnalyticsManager>();
            var path = GetVideoCutDataFilePath(projectId);
            // Without a cut file the upload uses an empty cut.
            return File.Exists(path) ? VideoCutData.Deserialize(File.ReadAllText(path), analytics) : new VideoCutData(analytics);
        }

        /// <summary>Every video with its GPX (named alike, so the server pairs them), then the cut file.</summary>
        private List<UploadFile> GetUploadFiles(LocalProjectData project, VideoCutData cutData)
        {
            var files = new List<UploadFile>();
            foreach (var video in project.VideoFiles)
            {
                // Missing statuses are created on the project's own objects, so progress marked on
                // them is saved with the project.
                video.VideoUploadStatus ??= new ProjectFileUploadStatus();
                video.GpsUploadStatus ??= new ProjectFileUploadStatus();
                // The video is uploaded under its GPX name with the video's extension:
                // "GX010001_h.gpx" and "GX010001.MP4" give "GX010001_h.MP4".
                files.Add(new UploadFile(Path.ChangeExtension(video.GpsFileName, Path.GetExtension(video.VideoFilePath)),
                    video.VideoUploadStatus, video.VideoFilePath, null));
                files.Add(new UploadFile(video.GpsFileName, video.GpsUploadStatus, GetGpsFilePath(project.Id, video.GpsFileName), null));
            }

            project.CutFileUploadStatus ??= new ProjectFileUploadStatus();
            // The cut is serialized now and held in memory; its size is the byte count.
            files.Add(new UploadFile(CutFileResourceName, project.CutFileUploadStatus, null, Encoding.UTF8.GetBytes(cutData.Serialize())));
            return files;
        }

        private async Task UploadFilesAsync(LocalProjectData project, List<UploadFile> files, UploadState upload, HttpRequestManager requestManager)
        {
            var ct = upload.Cancellation.Token;
            try
            {
                // Files marked complete by an earlier run are skipped, in the order GetUploadFiles
                // built.
                foreach (var file in files.Where(f => !f.Status.Completeted))
                {
                    // a fresh signed URL each time: a stored one may have expired while the upload was paused
                    file.Status.UploadUrl = await new GetUploadUrlApiGatewayOperation(project.CloudId, file.ResourceName, true, ct)
                        .SendAsync(requestManager, QueueId.ServiceRequests);
                    // A file whose PUT fails throws out of the loop, leaving later files for a
                    // future submit.
                    await PutFileAsync(file, upload, requestManager, ct);
                    // An abort during the PUT leaves the file unmarked, so a later submit sends it
                    // again.
                    ct.ThrowIfCancellationRequested();
                    // Marked and saved at once, so a resumed upload skips this file.
                    file.Status.Completeted = true;
                    SaveProject(project);
                    Log.Info("Project {ProjectId}: {File} uploaded", project.Id, file.ResourceName);
                }

                // Only after every file is sent is the server told the upload is finished; false
                // is turned into an exception.
                if (!await new FinishProjectUploadApiGatewayOperation(project.CloudId, ct).SendAsync(requestManager, QueueId.ServiceRequests))
                {
                    throw new ApiException($"Finishing the upload of task {project.CloudId} failed");
                }

                ct.ThrowIfCancellationRequested();
                project.UploadFinished = true;
                SaveProject(project);
                Log.Info("Project {ProjectId} uploaded as task {CloudId}", project.Id, project.CloudId);
                // The remote project list is refreshed without waiting.
                IoC.Get<RemoteProjectsManager>().UpdateRemoteProjects().AsyncCall();
            }
            finally
            {
                // Runs on success, failure and abort alike; exceptions still leave through
                // AsyncCall.
                EndUpload(project.Id, upload);
            }
        }

        private static async Task PutFileAsync(UploadFile file, UploadState upload, HttpRequestManager requestManager, CancellationToken ct)
        {
            // The body is streamed from disk or memory by UploadContent, not loaded first.
            var request = new HttpRequestMessage(HttpMethod.Put, file.Status.UploadUrl) { Content = new UploadContent(file, upload) };
            // A new operation for each PUT, sent on the Videos queue; the response is disposed
            // after its status is read.
            using (var response = await requestManager.AddOperation(new HttpRequestOperation(request, HttpCompletionOption.ResponseContentRead, ct), QueueId.Videos))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // Any non-success status fails this file with that status code.
                    throw new ApiWrongResponseException($"Upload of {file.ResourceName} failed", response.StatusCode);
                }
            }
        }

        private void EndUpload(int projectId, UploadState upload)
        {
            lock (uploads)
            {
                // Removes the entry only if it still holds this upload's state. If an abort was
                // followed by a new submit of the same project, the old task ending does not
                // remove the new entry.
                if (uploads.TryGetValue(projectId, out var current) && current == upload)
                {
                    uploads.Remove(projectId);
                }
            }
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
                // A project that is not uploading reports 0 of 0.
                uploaded = upload?.Uploaded ?? 0;
                total = upload?.Total ?? 0;
            }
        }

        public void AbortUpload(int projectId)
        {
            lock (uploads)
            {
                // Removed before cancelling, so IsProjectUploading turns false at once and a new
                // submit may start while the old task winds down.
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
            /// <summary>
            /// Cancelled only through AbortUpload; its token reaches every request of this upload.
            /// </summary>
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// Added to through Interlocked by UploadContent, and read or set under lock(uploads)
            /// elsewhere.
            /// </summary>
            public long Uploaded;
            public long Total;
        }

        /// <summary>One file to upload: from disk (<see cref="FilePath"/>) or from memory (<see cref="Data"/>).</summary>
        private class UploadFile
        {
            public readonly string ResourceName;
            public readonly ProjectFileUploadStatus Status;
            public readonly string FilePath;
            public readonly byte[] Data;
            public readonly long Size;

            public UploadFile(string resourceName, ProjectFileUploadStatus status, string filePath, byte[] data)
            {
                ResourceName = resourceName;
                Status = status;
                FilePath = filePath;
                Data = data;
                // The size is read when the file list is built; a missing video throws here,
                // inside the submit's try block.
                Size = data?.Length ?? new FileInfo(filePath).Length;
            }

            public Stream Open()
            {
                // FileShare.Read lets other readers open the video while it is being uploaded.
                return Data != null ? new MemoryStream(Data, false) : new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, UploadBufferSize);
            }
        }

        /// <summary>Streams a file as the request body (a video does not fit in memory), counting the bytes sent.</summary>
        private class UploadContent : HttpContent
        {
            private readonly UploadFile file;
            private readonly UploadState upload;
            /// <summary>
            /// Bytes this content has added to Uploaded, across every send of it.
            /// </summary>
            private long sent;

            public UploadContent(UploadFile file, UploadState upload)
            {
                this.file = file;
                this.upload = upload;
                Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                // Without a token from the caller, the copy runs with none.
                return SerializeToStreamAsync(stream, context, CancellationToken.None);
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context, CancellationToken ct)
            {
                // If a first send counted 300 MB and then failed, the retry subtracts those 300 MB
                // before counting again, so progress never runs past Total.
                Count(-sent); // a retried send starts again
                var buffer = new byte[UploadBufferSize];
                using (var source = file.Open())
                {
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                        Count(read);
                    }
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // A known length lets the request go out with Content-Length instead of chunked
                // encoding.
                length = file.Size;
                return true;
            }

            private void Count(long bytes)
            {
                sent += bytes;
                // Interlocked, because this runs on the sending thread while progress readers hold
                // only the lock.
                Interlocked.Add(ref upload.Uploaded, bytes);
            }
        }
    }
}
