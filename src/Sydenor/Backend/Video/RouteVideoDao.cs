/*
 * Stores one RouteVideoInfo JSON record per project under the storage key videos/{projectId}/info,
 * next to that project's video files in the same videos/{projectId} directory. It loads the
 * records, checks them and deletes them, and it turns those keys into absolute paths under
 * storage.Dir for the code that writes the video files.
 */
using System.IO;
using NLog;
using SydenorLib.Logging;
using Sydenor.Backend.Storage;

namespace Sydenor.Backend.Video
{
	public class RouteVideoDao : BaseDao
	{
		private static readonly ILogger Log = SydenorLogger.GetLogger();

		public RouteVideoDao(IStorageManager storage)
			: base(storage)
		{
		}

		/// <summary>
		/// Returns null when no record exists. A record whose stored ProjectId differs from the id
		/// used to build its key is moved aside with MoveError and also gives null, so a misplaced
		/// record is not loaded again on later runs.
		/// </summary>
		public RouteVideoInfo Load(string projectId)
		{
			var key = GetVideoInfoKey(projectId);
            var videoInfo = storage.LoadJson<RouteVideoInfo>(key);
			if (videoInfo == null)
			{
				return null;
			}

			if (videoInfo.ProjectId != projectId)
			{
				Log.Error("Load: wrong video ProjectId: {ProjectId}, key: {Key}", videoInfo.ProjectId, key);
				
				storage.MoveError(key);
				return null;
			}

			return videoInfo;
		}

		/// <summary>
		/// Each subkey of videos is taken as a project id and passed to Load, so only records whose
		/// ProjectId matches their folder name are returned.
		/// </summary>
		public System.Collections.Generic.List<RouteVideoInfo> LoadAll()
		{
			var dirKey = GetVideosDirKey();
			var result = new System.Collections.Generic.List<RouteVideoInfo>();
			foreach (string sub in storage.GetSubKeys(dirKey, false))
			{
				var videoInfo = Load(sub);
				if (videoInfo != null) result.Add(videoInfo);
			}
			return result;
		}

		public void Save(RouteVideoInfo videoInfo)
		{
			var key = GetVideoInfoKey(videoInfo.ProjectId);
			storage.SaveJson(key, videoInfo);
		}

		/// <summary>
		/// Deletes the whole videos/{projectId} key, not only the info record, so the finished
		/// video and any .part temp files go with it.
		/// </summary>
		public void Delete(string projectId)
		{
			var key = GetVideoDirKey(projectId);
			storage.DeleteAll(key);
		}

		/// <summary>
		/// Walks only the records that LoadAll accepts, so folders whose info is missing or
		/// mismatched are left in place.
		/// </summary>
		public override void RemoveAll()
		{
			var videoInfos = LoadAll();
			foreach (RouteVideoInfo videoInfo in videoInfos)
			{
				storage.DeleteAll(GetVideoDirKey(videoInfo.ProjectId));
			}
		}

		public string GetVideoDir(string projectId)
		{
			return Path.Combine(storage.Dir, GetVideoDirKey(projectId));
		}

		private static string GetVideoDirKey(string projectId)
		{
			return StorageManager.CreateKey("videos", projectId);
		}

		public string GetVideosDir()
		{
			return Path.Combine(storage.Dir, GetVideosDirKey());
		}

		private static string GetVideosDirKey()
		{
			return StorageManager.CreateKey("videos");
		}

		private static string GetVideoInfoKey(string projectId)
		{
			return StorageManager.CreateKey("videos", projectId, "info");
		}
	}
}
