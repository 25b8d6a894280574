/*
 * Keeps a per-user map of cloud project records keyed by cloud id, merges it with the list
 * returned by the server, and persists each record through the projects DAO. It also holds "dummy"
 * entries read from a comma-separated file and fetches per-project files from the CDN through a
 * URL cache. It uploads and restores cloud-save bundles and publishes a project by uploading its
 * AR data, summary, GPS, thumbnail and chunk files. SetUser must run before almost every other
 * member, because it creates the DAO, the cache and the feature manager that the rest depend on.
 * Listeners learn of changes through RemoteProjectUpdated, which is raised after merges, removals
 * and dummy refreshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Serialization;
using Sydenor.Backend.AR.Update;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Project.Analytics;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.Remote.Model;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Storage;
using Sydenor.Backend.Utils;
using Sydenor.Backend.Utils.IO;
using Sydenor.Backend.Video;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.AR;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using SydenorLib.Utils.Threading;
using SydenorLib.Video;
using UnityEngine.Networking;
using Utils.GpsData;

namespace Sydenor.Backend.Project.Remote
{
	/// <summary>
	/// The constructor only stores collaborators; the DAO, the cache, the feature manager and the
	/// user id stay null until SetUser is called.
	/// </summary>
	public class RemoteProjectsManager
	{
		private static readonly ILogger Log = SydenorLogger.GetLogger();
		
		private const string CdnARDataFileName = "arData.zip";
		private const string CdnChunksDirName = "chunk_segments";
		private const string CdnGpsFileName = "gps/gps_merge.gps";
		private const string CdnCloudSaveFileName = "cloudsavedata";
		private const string CdnWrongVisibilityFramesFileName = "wrongvisibilityframes";
		private const string CdnVideoDirName = "out_video";

		public const string DemoRouteID = "01234567-89ab-cdef-0123-456789abcdef";
		public const string ThumbnailFileName = "thumbnail.png";
		public const string DefaultThumbnailFileName = "thumbnail_default.png";

		/// <summary>
		/// CreateLegacyVideoGeneration turns each entry into a video URL, so the fallback offers
		/// these four qualities.
		/// </summary>
		private static readonly int[] LegacyVideoQualities = { 1440, 1080, 720, 540 };

		private RemoteProjectsDao remoteProjectDao;

		private readonly HttpRequestManager requestManager;

		/// <summary>
		/// Created in SetUser over the user's projects directory; cached entries count as valid for
		/// 7 days, and cleanup uses a 180-day delay.
		/// </summary>
		private FileUrlCache remoteProjectsCache;

		/// <summary>
		/// Holds server records, locally stored records and dummy records together, each under its
		/// CloudId; records dropped by the server stay here with Deleted status.
		/// </summary>
		private Dictionary<string, RemoteProjectData> projects = new Dictionary<string, RemoteProjectData>();
		/// <summary>
		/// Maps a dummy cloud id to its display name, mirrored in the dummy file as one "id,name"
		/// line per entry.
		/// </summary>
		private Dictionary<string, string> dummies = new Dictionary<string, string>();

		/// <summary>
		/// The dummy file sits under the application data path rather than the per-user projects
		/// directory.
		/// </summary>
		private string dummyFilePath = Path.Combine(BuildConfig.GetInstance().ApplicationDataPath, "remotes.dummy");

		private ProjectsManager projectManager;
		private readonly IProjectAnalyticsEventManager analytics;

		private IFeatureFlagManager featureManager;
		
		private string loggedUserFirebaseId;

		public RemoteProjectsManager(HttpRequestManager requestManager, ProjectsManager projectManager, IProjectAnalyticsEventManager analytics)
        {
			this.requestManager = requestManager;
			this.projectManager = projectManager;
			this.analytics = analytics;
		}

		/// <summary>
		/// Order matters: the feature manager must exist before InitDummy reads its flag, and
		/// stored projects must be loaded first so InitDummy can reuse existing dummy records. The
		/// server refresh is started without being awaited.
		/// </summary>
		public void SetUser(string userId)
		{
			loggedUserFirebaseId = userId;
			featureManager = IoC.Get<IFeatureFlagManager>();
			remoteProjectDao = new RemoteProjectsDao(userId);
			remoteProjectsCache = new FileUrlCache(remoteProjectDao.ProjectsDir,
				validTimeSpan: TimeSpan.FromDays(7), cleanDelay: TimeSpan.FromDays(180));
			remoteProjectsCache.Load();

			var projects = remoteProjectDao.LoadAllProjects();
			
			this.projects.Clear();
			foreach (var project in projects)
			{
				// Dictionary.Add throws if two stored records share a CloudId.
				this.projects.Add(project.CloudId, project);
			}

			InitDummy();

			UpdateRemoteProjects().AsyncCall();
		}
		
		public event Action RemoteProjectUpdated;

		public async Task UpdateRemoteProjects()
		{
			Dictionary<string, RemoteProjectData> projectsToRemove;
			var remoteProjects = await new GetRemoteProjectsApiGatewayOperation(false)
				.SendAsync(requestManager, QueueId.ServiceRequests)
				.ConfigureAwait(true);
			
			// Starts as a copy of every known record; each record the server still reports is
			// taken out, so what remains is treated as gone from the server.
			projectsToRemove = new Dictionary<string, RemoteProjectData>(this.projects);

			foreach (var remote in remoteProjects)
			{
				// A zombie is skipped before it is taken out of projectsToRemove, so an existing
				// record for it is marked Deleted below unless it is a dummy.
				if (IsZombie(remote))
				{
					continue;
				}
				
				if (!projects.ContainsKey(remote.CloudId))
				{
					// Records new to this client get the current time when the server sent no
					// timestamps.
					remote.CreatedAt ??= DateTimeUtils.FormatActivityRecordDateTimeUtc(DateTimeOffset.Now);
					remote.UpdatedAt ??= DateTimeUtils.FormatActivityRecordDateTimeUtc(DateTimeOffset.Now);
					projects.Add(remote.CloudId, remote);
				}
				else
				{
					var local = projects[remote.CloudId];
					remote.CreatedAt ??= projects[remote.CloudId].CreatedAt;

					// A record that has just become ready to open gets its UpdatedAt bumped to
					// now.
					if (remote.IsReadyToOpen() && !local.IsReadyToOpen())
					{
						remote.UpdatedAt = DateTimeUtils.FormatActivityRecordDateTimeUtc(DateTimeOffset.Now);
					}
					else
					{
						var localUpdatedAt = projects[remote.CloudId].UpdatedAt;
						// Otherwise the later of the two dates wins. For example, remote 10:00
						// against local 12:00 keeps 12:00, and an empty remote value takes the
						// local one. Both values must parse with the invariant culture.
						if (string.IsNullOrEmpty(remote.UpdatedAt)
						    || DateTime.Parse(remote.UpdatedAt, CultureInfo.InvariantCulture) < DateTime.Parse(localUpdatedAt, CultureInfo.InvariantCulture))
						{
							remote.UpdatedAt = localUpdatedAt;
						}
					}

					// The server record replaces the local one and carries the merged dates.
					projects[remote.CloudId] = remote;
				}

				remoteProjectDao.SaveProject(remote);
				projectsToRemove.Remove(remote.CloudId);
			}

			// Dummies are never marked deleted here, even though the server list does not contain
			// them.
			foreach (var projectDesc in projectsToRemove.Values
				.Where(item => !IsDummy(item)))
			{
				var localData = projectManager.FindByCloudId(projectDesc.CloudId);

				if (projectDesc.GetStatus() != RemoteProjectDataStatus.Deleted)
				{
					projectDesc.SetStatus(RemoteProjectDataStatus.Deleted);
					// The record is saved only when its status actually changes.
					remoteProjectDao.SaveProject(projectDesc);
				}
				
				// A local project whose upload had finished is reset to the not-uploaded state,
				// with a fresh cut-file upload status.
				if (localData != null && localData.UploadFinished)
				{
					localData.UploadFinished = false;
					localData.UpdatedAt = default;
					localData.CutFileUploadStatus = new ProjectFileUploadStatus()
					{
						Completeted = false,
						UploadUrl = null
					};

					projectManager.SaveProject(localData);
				}
			}

			// Raised once after the merge so listeners can refresh early, then again after the
			// dummies have been refreshed from the server.
			RemoteProjectUpdated?.Invoke();

			await UpdateDummiesAsync(dummies.Keys.ToList()).ConfigureAwait(true);
			RemoteProjectUpdated?.Invoke();
		}

		/// <summary>
		/// The demo id is never fetched; the remaining fetches run concurrently, and WhenAll
		/// completes when all of them finish.
		/// </summary>
		private Task UpdateDummiesAsync(IEnumerable<string> cloudIds)
		{
			return Task.WhenAll(cloudIds
				.Where(cloudId => !IsDemo(cloudId))
				.Select(UpdateDummyAsync));
		}

		/// <summary>
		/// A failed fetch is only logged. On success, only VideoGeneration is copied into the
		/// existing dummy record, and ids that have no record are ignored.
		/// </summary>
		private async Task UpdateDummyAsync(string cloudId)
		{
			RemoteProjectData projectDesc;
			try
			{
				projectDesc = await new GetRemoteProjectApiGatewayOperation(cloudId)
					.SendAsync(requestManager, QueueId.ServiceRequests)
					.ConfigureAwait(true);
			}
			catch (Exception e)
			{
				Log.Info(e, "Failed to get dummy project " + cloudId);
				return;
			}
			
			if (projectDesc == null || !projects.TryGetValue(cloudId, out var dummyData))
			{
				return;
			}

			dummyData.VideoGeneration = projectDesc.VideoGeneration;
			remoteProjectDao.SaveProject(dummyData);
		}

		/// <summary>
		/// Any exception is logged and reported as false instead of being thrown.
		/// </summary>
		public async Task<bool> SetProjectAccessAsync(string projectId, RouteAccessType accessType,
			RouteSourceType sourceType, CancellationToken ct = default)
		{
			try
			{
				return await new SetProjectAccessApiGatewayOperation(projectId, accessType, sourceType, ct)
					.SendAsync(requestManager, QueueId.ServiceRequests)
					.ConfigureAwait(true);
			}
			catch (Exception e)
			{
				Log.Warn(e, "Failed to set project access type for project " + projectId);
				return false;
			}
		}
		
		public string RRCTesterFirebaseId { get; set; }

		/// <summary>
		/// A record counts as a zombie when no local project has its cloud id and its status is
		/// DataUploading or ReadyForUpload.
		/// </summary>
		private bool IsZombie(RemoteProjectData remoteData)
		{
			return (projectManager.FindByCloudId(remoteData.CloudId) == null) &&
			       (remoteData.GetStatus() == RemoteProjectDataStatus.DataUploading ||
			        remoteData.GetStatus() == RemoteProjectDataStatus.ReadyForUpload);
		}
		
		/// <summary>
		/// Unknown ids are ignored. For a dummy, the file is rewritten so the entry does not come
		/// back on the next InitDummy.
		/// </summary>
		public void RemoveProject(string cloudId)
		{
			if (!projects.ContainsKey(cloudId))
			{
				return;
			}
			projects.Remove(cloudId);
			if (DummyExists(cloudId))
			{
				dummies.Remove(cloudId);
				UpdateDummyFile();
			}
			remoteProjectDao.RemoveProject(cloudId);

			RemoteProjectUpdated?.Invoke();
		}

		/// <summary>
		/// Seeds the file with the demo route when the tutorial flag is on and the file is missing,
		/// then rebuilds the dummies map from the file. The map is cleared only when the file
		/// exists.
		/// </summary>
		private void InitDummy()
		{
			if (featureManager.GetBool(FeatureFlag.SydenorUgcTutorialProject) && !File.Exists(dummyFilePath))
			{
				var demoRoute = DemoRouteID + "," + I18n.Ugc.Get("demoRouteName");
				File.WriteAllText(dummyFilePath, demoRoute);
			}

			if (!File.Exists(dummyFilePath))
			{
				return;
			}

			dummies.Clear();
			foreach (var s in File.ReadAllLines(dummyFilePath))
			{
				string[] vals = s.Split(',');
				// Lines that do not split into exactly two fields are skipped, which includes
				// names that contain a comma.
				if (vals.Length == 2)
				{
					string cloudId = vals[0];
					string name = vals[1];
					// After the Clear above, this drops repeated ids within the file, so the first
					// line for an id wins.
					if (!dummies.ContainsKey(cloudId))
					{
						// A blank name falls back to the cloud id.
						dummies.Add(cloudId, string.IsNullOrWhiteSpace(name) ? cloudId : name);

						if (projects.TryGetValue(cloudId, out var dummyProjectDesc))
						{
							// Existing records are forced to Success and saved only when their
							// status differs.
							if (dummyProjectDesc.GetStatus() == RemoteProjectDataStatus.Success)
							{
								continue;
							}
							dummyProjectDesc.SetStatus(RemoteProjectDataStatus.Success);
						}
						else
						{
							// New records get the " [dummy]" suffix, except the demo route, which
							// keeps its plain name.
							dummyProjectDesc = new RemoteProjectData
							{
								CloudId = cloudId,
								Name = IsDemo(cloudId) ? name : name + " [dummy]",
								UpdatedAt = DateTimeUtils.FormatActivityRecordDateTimeUtc(DateTimeOffset.Now)
							};
							dummyProjectDesc.SetStatus(RemoteProjectDataStatus.Success);
							projects.Add(cloudId, dummyProjectDesc);
						}
						remoteProjectDao.SaveProject(dummyProjectDesc);
					}
				}
			}
		}

		/// <summary>
		/// Ids that are already known or do not match the GUID pattern are skipped.
		/// </summary>
		public async Task AddDummiesAsync(Dictionary<string, string> newDummies)
		{
			var addedDummyCloudIds = new List<string>();
			foreach (var (cloudId, name) in newDummies)
			{
				if (projects.ContainsKey(cloudId) || !IsValidCloudId(cloudId))
				{
					continue;
				}
				
				var invalidChars = Path.GetInvalidFileNameChars();
				var filteredCloudId = new string(cloudId.Where(c => !invalidChars.Contains(c)).ToArray());
				dummies.Add(filteredCloudId, string.IsNullOrWhiteSpace(name) ? filteredCloudId : name);
				addedDummyCloudIds.Add(filteredCloudId);
			}
			
			if (addedDummyCloudIds.Count == 0)
			{
				return;
			}
			
			// The file is written first, and InitDummy then re-reads it to create a Success record
			// for each new id. Server data for the added ids is fetched afterwards, and listeners
			// are notified before and after that fetch.
			UpdateDummyFile();
			InitDummy();
			RemoteProjectUpdated?.Invoke();
			await UpdateDummiesAsync(addedDummyCloudIds).ConfigureAwait(true);
			RemoteProjectUpdated?.Invoke();
		}

		private void UpdateDummyFile()
		{
			// Overwrites the whole file with every current entry.
			File.WriteAllLines(dummyFilePath, dummies.Select(a => a.Key + "," + a.Value));
		}

		/// <summary>
		/// Returns null for an unknown id.
		/// </summary>
		public RemoteProjectData GetProject(string projectId) => projects.GetValueOrDefault(projectId);

		/// <summary>
		/// Returns a copy, so later changes to the map do not affect a caller that is still
		/// enumerating.
		/// </summary>
		public IReadOnlyCollection<RemoteProjectData> GetAllRemoteProjects() => new List<RemoteProjectData>(projects.Values);

		/// <summary>
		/// The project must exist; GetProject returns null otherwise.
		/// </summary>
		public void SetUpdateDateToNow(string projectId)
		{
			var project = GetProject(projectId);
			project.UpdatedAt = DateTimeUtils.FormatActivityRecordDateTimeUtc(DateTimeOffset.Now);
			remoteProjectDao.SaveProject(project);
		}
		
		public ARSceneData LoadSceneData(string projectId) => remoteProjectDao.LoadSceneData(projectId);
		
		public ARSummaryData LoadSummaryData(string projectId) => remoteProjectDao.LoadSummaryData(projectId);
		
		public GpsData LoadModifiedGpsData(string projectId) => remoteProjectDao.LoadModifiedGpsData(projectId);
		
		public void SaveSceneData(string projectId, ARSceneData sceneData) => remoteProjectDao.SaveSceneData(projectId, sceneData);
		
		public void SaveSummaryData(string projectId, ARSummaryData summaryData) => remoteProjectDao.SaveSummaryData(projectId, summaryData);
		
		public void SaveModifiedGpsData(string projectId, GpsData gpsData) => remoteProjectDao.SaveModifiedGpsData(projectId, gpsData);

		public Dictionary<string, float[]> LoadCustomHeightProfiles(string projectId) =>
			remoteProjectDao.LoadCustomHeightProfiles(projectId);

		public void SaveCustomHeightProfiles(string projectId, Dictionary<string, float[]> profiles) =>
			remoteProjectDao.SaveCustomHeightProfiles(projectId, profiles);

		public string SaveOutputARFile(string projectId, ARData data) => remoteProjectDao.SaveOutputARFile(projectId, data);

		public string GetProjectOutputARFilePath(string projectId) => remoteProjectDao.GetProjectOutputARFilePath(projectId);

		/// <summary>
		/// Resolves the file through the URL cache under the key "ar_data" for the project. It
		/// returns null when no file exists at the returned path.
		/// </summary>
		public async Task<string> GetARFileAsync(string projectId, CancellationToken ct = default)
		{
			FilesystemUtils.EnsureDirs(remoteProjectDao.GetProjectDir(projectId));
			string remoteUrl = CreateCdnUrl(projectId, CdnARDataFileName);
			string urlKey = StorageManager.CreateKey(projectId, "ar_data");
			string arFilePath = await remoteProjectsCache.GetAsync(urlKey, remoteUrl, QueueId.Main, ct).ConfigureAwait(true);
			if (!File.Exists(arFilePath))
			{
				return null;
			}

			return arFilePath;
		}
		
		/// <summary>
		/// Works like GetARFileAsync with the "gps_data" key and the merged GPS file path on the
		/// CDN.
		/// </summary>
		public async Task<string> GetGpsFileAsync(string projectId, CancellationToken ct = default)
		{
			FilesystemUtils.EnsureDirs(remoteProjectDao.GetProjectDir(projectId));
			string remoteUrl = CreateCdnUrl(projectId, CdnGpsFileName);
			string urlKey = StorageManager.CreateKey(projectId, "gps_data");
			string gpsFilePath = await remoteProjectsCache.GetAsync(urlKey, remoteUrl, QueueId.Main, ct).ConfigureAwait(true);
			if (!File.Exists(gpsFilePath))
			{
				return null;
			}

			return gpsFilePath;
		}
		
		/// <summary>
		/// Works like GetARFileAsync with the "wrong_visibility_frames" key.
		/// </summary>
		public async Task<string> GetWrongVisibilitiesFileAsync(string projectId, CancellationToken ct = default)
		{
			FilesystemUtils.EnsureDirs(remoteProjectDao.GetProjectDir(projectId));
			string remoteUrl = CreateCdnUrl(projectId, CdnWrongVisibilityFramesFileName);
			string urlKey = StorageManager.CreateKey(projectId, "wrong_visibility_frames");
			string wrongVisibilityFilePath = await remoteProjectsCache.GetAsync(urlKey, remoteUrl, QueueId.Main, ct).ConfigureAwait(true);
			if (!File.Exists(wrongVisibilityFilePath))
			{
				return null;
			}

			return wrongVisibilityFilePath;
		}

		public bool IsDummy(RemoteProjectData project) => DummyExists(project.CloudId);

		private bool DummyExists(string cloudId) => dummies.ContainsKey(cloudId);

		public bool IsDemo(string CloudId) => CloudId.Equals(DemoRouteID);
		
		/// <summary>
		/// The upload URL is requested and the PUT request is started inside a UI-thread callback.
		/// This method then polls every second until the request is done, reading the flags that
		/// the callback sets. A cancelled token makes Task.Delay throw.
		/// </summary>
		private async Task UploadOutputFile(string projectId, string fileName, byte[] dataToUpload,
			CancellationToken ct = default)
		{
			UnityWebRequestAsyncOperation oResult = null;
			bool uploadFailed = false;
			UnityWebRequest currentRequest = null;
			PlatformProvider.Current.BeginOnUIThread(async () =>
			{
				try
				{
					var remoteUrl = await new GetUploadUrlApiGatewayOperation(projectId, fileName, false, cancellationToken: ct)
						.SendAsync(requestManager, QueueId.ServiceRequests)
						.ConfigureAwait(true);
					currentRequest = UnityWebRequest.Put(remoteUrl, "");
					currentRequest.httpForcedVersion = HttpForcedVersion.HTTP2;
					currentRequest.uploadHandler = new UploadHandlerRaw(dataToUpload);
					oResult = currentRequest.SendWebRequest();
				}
				catch (Exception e)
				{
					Log.Error("Cannot upload file " + fileName + ", " + e.Message);
					uploadFailed = true;
				}
			});
			// oResult stays null until the UI callback has started the request, so the loop keeps
			// waiting and only checks uploadFailed in the meantime.
			while (oResult == null || !oResult.isDone)
			{
				await Task.Delay(1000, ct);
				ct.ThrowIfCancellationRequested();
				if (uploadFailed)
				{
					throw new ApplicationException("Upload file " + fileName + " has failed");
				}
			}

			long responseCode = currentRequest.responseCode;
			currentRequest.Dispose();
			currentRequest = null;
			Log.Info($"Upload of file {fileName} completed with result:{responseCode}");
			// Only 2xx counts as success. For example, 204 returns normally, while 403 throws with
			// the code in the message.
			if (responseCode < 200 || responseCode >= 300)
			{
				throw new ApplicationException("Upload file " + fileName + " has failed with result " + responseCode);
			}
		}
		
		/// <summary>
		/// Every listed collection must be non-null. The result is true when the scene file exists,
		/// loads, and at least one list has an entry.
		/// </summary>
		public bool SceneDataExistsAndAreNotEmpty(string projectID)
		{
			if (SceneDataExists(projectID))
			{
				var sceneData = LoadSceneData(projectID);
				return sceneData != null && AnyDataExists(new IList[]
				{
					sceneData.Models, sceneData.Visibilities, sceneData.LaneDefinition.Left, sceneData.LaneDefinition.Right,
					sceneData.Lightings, sceneData.Shadings, sceneData.LightDirections, sceneData.Segments
				});
			}
			
			return false;

			bool AnyDataExists(IList[] lists) => lists.Any(list => list.Count > 0);
		}

		private bool SceneDataExists(string projectID) => File.Exists(remoteProjectDao.GetSceneFilePath(projectID));

		/// <summary>
		/// Saving and restoring both build this same list, so a cloud save is written from and
		/// applied to the same paths.
		/// </summary>
		private CloudSaveHelper.CloudSaveFileList CreateCloudSaveFileListDefinition(string projectId)
		{
			return new CloudSaveHelper.CloudSaveFileList
			{
				GpsDataFilePath = remoteProjectDao.GetModifiedGpsFilePath(projectId),
				SceneDataFilePath = remoteProjectDao.GetSceneFilePath(projectId),
				SummaryDataFilePath = remoteProjectDao.GetSummaryPath(projectId),
				ThubnailDirectoryPath = GetImageFilesDir(projectId)
			};
		}
		
		/// <summary>
		/// The upload name depends on role. An admin with a tester id set uses
		/// "cloudsavedata_&lt;testerId&gt;", and an admin without one uses plain "cloudsavedata". A
		/// tester uses "cloudsavedata_&lt;ownId&gt;", and anyone else uses the plain name.
		/// </summary>
		public async Task SaveProjectOnCloud(string projectId, CancellationToken ct = default)
		{
			CloudSaveHelper.CloudSaveFileList cloudSaveFileListDef = CreateCloudSaveFileListDefinition(projectId);
			byte[] data = CloudSaveHelper.GenerateCloudSaveFileData(cloudSaveFileListDef);
			
			string cloudSaveFileName = CdnCloudSaveFileName;
			if (featureManager.GetBool(FeatureFlag.SydenorUgcAdmin))
			{
				if (!string.IsNullOrEmpty(RRCTesterFirebaseId))
				{
					cloudSaveFileName += "_" + RRCTesterFirebaseId;
				}
			}
			else if (featureManager.GetBool(FeatureFlag.SydenorUgcTester))
			{
				cloudSaveFileName += "_" + loggedUserFirebaseId;
			}

			await UploadOutputFile(projectId, cloudSaveFileName, data, ct).ConfigureAwait(true);
			// The local copy is written only after the upload has succeeded.
			File.WriteAllBytes(GetCloudSaveFilePath(projectId), data);
		}

		/// <summary>
		/// Chooses the user id with the same role checks as the upload name, so each role reads and
		/// writes its own local copy.
		/// </summary>
		private string GetCloudSaveFilePath(string projectId)
		{
			string userId = null;
			if (featureManager.GetBool(FeatureFlag.SydenorUgcAdmin))
			{ 
				userId = RRCTesterFirebaseId;
			}
			else if (featureManager.GetBool(FeatureFlag.SydenorUgcTester))
			{
				userId = loggedUserFirebaseId;
			}

			return remoteProjectDao.GetCloudSaveFilePath(projectId, userId);
		}
		
		public DateTime GetCloudSaveFileTimestamp(string projectId)
		{
			if (!LatestCloudSaveFileExist(projectId))
			{
				// DateTime.MinValue signals that no local cloud save exists.
				return DateTime.MinValue;
			}
			
			return CloudSaveHelper.GetCloudSaveFileTimestamp(GetCloudSaveFilePath(projectId)).ToLocalTime();
		}

		public async Task ReloadCloudSaveFile(string projectId)
		{
			if (!LatestCloudSaveFileExist(projectId))
			{
				return;
			}
			
			string filePath = GetCloudSaveFilePath(projectId); 
			CloudSaveHelper.CloudSaveFileList cloudSaveFileList = CreateCloudSaveFileListDefinition(projectId);
			// Applies the stored bundle back over the project files listed in the definition.
			await CloudSaveHelper.ApplyCloudSaveFile(cloudSaveFileList, File.ReadAllBytes(filePath));
		}

		public bool LatestCloudSaveFileExist(string projectId)
		{
			return File.Exists(GetCloudSaveFilePath(projectId));
		}

		/// <summary>
		/// Downloads into the same local path that ReloadCloudSaveFile reads and
		/// GetCloudSaveFileTimestamp checks.
		/// </summary>
		public async Task<bool> DownloadLatestCloudSaveFile(string projectId)
		{
			string saveFilePath = GetCloudSaveFilePath(projectId);
			string cloudSaveFileName = CdnCloudSaveFileName;
			if (featureManager.GetBool(FeatureFlag.SydenorUgcAdmin))
			{
				if (!string.IsNullOrEmpty(RRCTesterFirebaseId))
				{
					cloudSaveFileName += "_" + RRCTesterFirebaseId;
				}
			}
			else if (featureManager.GetBool(FeatureFlag.SydenorUgcTester))
			{
				cloudSaveFileName += "_" + loggedUserFirebaseId;
			}

			DownloaderToFile downloader = new DownloaderToFile(CreateCdnUrl(projectId, cloudSaveFileName), saveFilePath);
			DownloaderResult oResult = await downloader.DownloadAsync(QueueId.Main);
			
			// Returns false on a null or error result without raising LatestCloudSaveDownloaded.
			if (oResult == null || oResult.IsError)
			{
				return false;
			}
			
			LatestCloudSaveDownloaded?.Invoke();
			return true;
		}

		/// <summary>
		/// Builds the publish set from the cached AR data, the modified GPS, the scene and the
		/// summary, uploads each file under "publish/", then asks the server to publish and returns
		/// the route id. Progress is reported as uploaded files over the total; for example, with a
		/// thumbnail and 4 chunks the total is 8, so the first upload reports 0.125.
		/// </summary>
		public async Task<int> PublishProject(string projectId, Action<float> progressCallback, CancellationToken ct = default)
		{
			string arFilePath = await GetARFileAsync(projectId, ct);
			ct.ThrowIfCancellationRequested();
			var ArData = await Task.Run(() => ARData.LoadFromFile(arFilePath), ct);

			ct.ThrowIfCancellationRequested();
			GpsData gpsData = await Task.Run(() => LoadModifiedGpsData(projectId), ct);

			ct.ThrowIfCancellationRequested();
			ARSceneData sceneData = LoadSceneData(projectId);
			VideoPointsSync videoPointsSync = new VideoPointsSync(
				gpsData.DataPoints().Select(x => new VideoPoint
				{
					Distance = x.RelativeDistance,
					Time = x.RelativeTime
				}).ToList(),
				29.97f);

			ARSummaryData summary = LoadSummaryData(projectId);

			// Counts the AR data, the summary and the GPS file, which are always uploaded.
			int filesToUpload = 3;

			string courseImagesDir = GetImageFilesDir(projectId);

			string thumbnailPath = null;
			// When an image name is set, it is always rewritten to ThumbnailFileName, even if the
			// file is missing. In that case only the upload is skipped, and the published summary
			// still names thumbnail.png.
			if (!string.IsNullOrEmpty(summary.ImageName))
			{
				thumbnailPath = Path.Combine(courseImagesDir, summary.ImageName);
				if (File.Exists(thumbnailPath))
				{
					filesToUpload++;
				}
				else
				{
					thumbnailPath = null;
				}

				summary.ImageName = ThumbnailFileName;
			}

			// The start and finish frames are converted to distances. The start distance feeds
			// CreateARData, and both distances trim the uploaded GPS.
			float startDistance = videoPointsSync.GetDistanceForVideoFrame(sceneData.StartFrame);
			float finishDistance = videoPointsSync.GetDistanceForVideoFrame(sceneData.FinishFrame);

			var arDataToUpload = ARDataHelperEditor.CreateARData(ArData, sceneData, GetLocalChunksDir(projectId),
				videoPointsSync, startDistance, summary.LeftHanded, false);
			var arDataBytes = arDataToUpload.SaveToByteData();

			var chunkDirInfo = new DirectoryInfo(GetLocalChunksDir(projectId));
			var chunkFiles = new List<FileInfo>();
			if (chunkDirInfo.Exists)
			{
				foreach (var chunkFileInfo in chunkDirInfo.GetFiles())
				{
					// The check is case-insensitive, so "A_TEX" is skipped as well.
					if (!chunkFileInfo.FullName.ToLowerInvariant().EndsWith("_tex")) //ignore tex files
					{
						chunkFiles.Add(chunkFileInfo);
					}
				}
			}
			filesToUpload += chunkFiles.Count;
			int uploadedFiles = 0;

			await UploadOutputFile(projectId, "publish/arData.zip", arDataBytes, ct);
			++uploadedFiles;
			// The progress callback runs on the UI thread.
			PlatformProvider.Current.BeginOnUIThread(() =>
			{
				progressCallback.Invoke((float)uploadedFiles / filesToUpload);
			});

			var summaryJsonBytes = Encoding.UTF8.GetBytes(JsonUtils.ToNiceJSON(summary, JsonOptionsProvider.GetMutableCopy()));
			await UploadOutputFile(projectId, "publish/summary.json", summaryJsonBytes, ct);
			++uploadedFiles;
			PlatformProvider.Current.BeginOnUIThread(() =>
			{
				progressCallback.Invoke((float)uploadedFiles / filesToUpload);
			});

			var gpsToUpload = GpsUtils.TrimGpsData(gpsData, startDistance, finishDistance);
			var gpsBytes = Encoding.UTF8.GetBytes(GpsUtils.GenerateGpsFile(gpsToUpload));

			await UploadOutputFile(projectId, "publish/final.gps", gpsBytes, ct);
			++uploadedFiles;
			PlatformProvider.Current.BeginOnUIThread(() =>
			{
				progressCallback.Invoke((float)uploadedFiles / filesToUpload);
			});

			if (thumbnailPath != null)
			{
				await UploadOutputFile(projectId, "publish/" + summary.ImageName, File.ReadAllBytes(thumbnailPath), ct);
				++uploadedFiles;
				PlatformProvider.Current.BeginOnUIThread(() =>
				{
					progressCallback.Invoke((float)uploadedFiles / filesToUpload);
				});
			}

			foreach (var chunkFile in chunkFiles)
			{
				await UploadOutputFile(projectId, "publish/chunks/" + chunkFile.Name, File.ReadAllBytes(chunkFile.FullName), ct);
				++uploadedFiles;
				PlatformProvider.Current.BeginOnUIThread(() =>
				{
					progressCallback.Invoke((float)uploadedFiles / filesToUpload);
				});
			}

			// The publish call is made only after every file upload has completed; a failed upload
			// throws before it is reached.
			var routeId = await new PublishProjectApiGatewayOperation(projectId, ct)
				.SendAsync(requestManager, QueueId.ServiceRequests)
				.ConfigureAwait(false);

			Log.Info($"Project {projectId} published under route ID {routeId} ");
			return routeId;
		}

		/// <summary>
		/// Uses a "chunks" folder next to the output AR file and creates it on demand.
		/// </summary>
		public string GetLocalChunksDir(string projectId)
		{
			string dir = Path.Combine(Path.GetDirectoryName(GetProjectOutputARFilePath(projectId)), "chunks");
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
			return dir;
		}
		
		/// <summary>
		/// Chunk files go through the Models queue and are cached under a key that includes the
		/// file name.
		/// </summary>
		public async Task<string> GetChunkFileAsync(string projectId, string fileName, CancellationToken ct = default)
		{
			FilesystemUtils.EnsureDirs(remoteProjectDao.GetChunkFilesDir(projectId));
			string remoteUrl = CreateCdnUrl(projectId, CdnChunksDirName, fileName);
			string urlKey = StorageManager.CreateKey(projectId, "chunks", fileName);
			string arFilePath = await remoteProjectsCache.GetAsync(urlKey, remoteUrl, QueueId.Models, ct).ConfigureAwait(true);
			if (!File.Exists(arFilePath))
			{
				return null;
			}

			return arFilePath;
		}
		
		/// <summary>
		/// Produces the same prefix that CreateCdnUrl builds for chunk files, without a file name.
		/// </summary>
		public string GetChunkFileCdnBaseUrl(string projectId)
		{
			return AppConfig.UGCCdnUrl + "/" + projectId + "/chunk_segments";
		}
		
		public string GetChunkFileCdnUrl(string projectId, string fileName)
		{
			return CreateCdnUrl(projectId, CdnChunksDirName, fileName);
		}

		public string GetImageFilesDir(string projectId)
		{
			return remoteProjectDao.GetImageFilesDir(projectId);
		}
		
		/// <summary>
		/// Returns None for an unknown project. Otherwise it uses the server's video generation
		/// when present and falls back to the legacy video list.
		/// </summary>
		public ProjectVideoSelection GetVideoSelection(string projectId)
		{
			var remoteProject = GetProject(projectId);
			if (remoteProject == null)
			{
				return ProjectVideoSelection.None;
			}

			var tmpVideoGeneration = remoteProject.VideoGeneration?.ToRouteVideoGeneration();
			var remoteVideoGeneration = tmpVideoGeneration
			                            ?? CreateLegacyVideoGeneration(projectId);

			return ProjectVideoSelector.Select(remoteVideoGeneration);
		}

		/// <summary>
		/// Generation 1 with one URL per legacy quality, for example
		/// ".../&lt;projectId&gt;/out_video/1080.mp4", and no optical flows.
		/// </summary>
		private RouteVideoGeneration CreateLegacyVideoGeneration(string projectId)
		{
			return new RouteVideoGeneration
			{
				Generation = 1,
				Videos = LegacyVideoQualities.Select(quality => new RouteVideoData
				{
					Url = CreateCdnUrl(projectId, CdnVideoDirName, $"{quality}.mp4"),
					Quality = quality
				}).ToList(),
				OpticalFlows = new List<RouteVideoOpticalFlowData>()
			};
		}

		/// <summary>
		/// Joins the segments with "/" and no escaping. For example, (id, "chunk_segments",
		/// "a.bin") gives UGCCdnUrl + "/id/chunk_segments/a.bin".
		/// </summary>
		private string CreateCdnUrl(params string[] values)
		{
			return AppConfig.UGCCdnUrl + "/" + string.Join("/", values);
		}

		/// <summary>
		/// Accepts the 8-4-4-4-12 hex-with-hyphens layout in either letter case.
		/// </summary>
		public static bool IsValidCloudId(string id)
		{
			return Regex.IsMatch(id, "^[a-fA-F0-9]{8}-([a-fA-F0-9]{4}-){3}[a-fA-F0-9]{12}$");
		}

		/// <summary>
		/// Invoked only after a successful cloud-save download.
		/// </summary>
		public Action LatestCloudSaveDownloaded;
	}
}
