/*
 * Tracks one video download per project in an in-memory dictionary, rebuilt on Init from the
 * records RouteVideoDao has stored and the files found on disk. Start, pause, resume and cancel
 * all act on that entry. Each download runs in the background through a VideoDownloaderToFile and
 * its own CancellationTokenSource. When it finishes, the manager raises DownloadCompleted on the
 * UI thread. The download status is not stored anywhere. GetVideoDownloadStatus works it out each
 * time from the entry's Running and Paused flags, its cancellation token and its last
 * DownloaderResult. Init should run before the other calls, because every lookup reads only the
 * dictionary.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using NLog;
using SydenorLib.Utils.Threading;
using Sydenor.Backend.Http;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Storage;
using Caliburn.Micro;
using SydenorLib.Logging;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Utils.IO;

namespace Sydenor.Backend.Video
{
	[UsedImplicitly]
	public class RouteVideoManager : IDisposable
	{
		private const string VideoExtension = ".mp4";
		private const string TempExtension = ".part";
		
		private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
		
		/// <summary>
		/// Keyed by project id, with at most one entry per project. A project that has no entry
		/// reports the status None and a progress of zero.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<string, VideoDownloadData> videoData = new System.Collections.Generic.Dictionary<string, VideoDownloadData>();

		/// <summary>
		/// Passed to each downloader as the timeout for a single request, not as a limit on the
		/// whole download.
		/// </summary>
		private static readonly TimeSpan VideoDownloadRequestTimeout = TimeSpan.FromSeconds(15);
		/// <summary>
		/// Raised with the project id after every download attempt ends, whether it succeeded,
		/// failed or was cancelled. Handlers run on the UI thread.
		/// </summary>
		public event Action<string> DownloadCompleted = delegate { };

		private readonly RouteVideoDao dao;
		
		private readonly IMetricManager metricManager;

		public RouteVideoManager(LargeFilesStorageManager storageManager, IMetricManager metricManager)
		{
			dao = new RouteVideoDao(storageManager);
			this.metricManager = metricManager;
		}

		/// <summary>
		/// Pauses instead of cancelling, so each running download keeps its temp files and shows up
		/// as Paused, which can be resumed, after the next Init.
		/// </summary>
		public void Dispose()
		{
			foreach (string projectId in videoData.Keys)
			{
				if (GetVideoDownloadStatus(projectId) == RouteVideoDownloadStatus.Running)
				{
					PauseVideoDownload(projectId);
				}
			}
		}

		/// <summary>
		/// Rebuilds the dictionary from disk. A finished video file is registered as Downloaded.
		/// Enough partial data is registered as a paused, cancelled result so that it can be
		/// resumed. A record with neither is deleted.
		/// </summary>
		public void Init()
		{
			Log.Info("Project videos path: {VideoDir}", dao.GetVideosDir());
			foreach (var videoInfo in dao.LoadAll())
			{
				if (ContainsVideoFile(videoInfo.ProjectId))
				{
					var data = new VideoDownloadData
					{
						Info = videoInfo,
						Result = DownloaderResult.CreateDownloaded()
					};
					// The entry must be added before the validity check, because IsValidVideoFile
					// looks up the video info in this dictionary and would otherwise always fail
					// and delete the video.
					videoData.Add(videoInfo.ProjectId, data);
					if (!IsValidVideoFile(videoInfo.ProjectId, true))
					{
						DeleteVideo(videoInfo.ProjectId);
					}
				}
				else if (ContainsTempVideoFile(videoInfo.ProjectId))
				{
					long fileSize = GetVideoTempFileSize(videoInfo.ProjectId);
					// The threshold is 1 * 1024 * 1024 = 1,048,576 bytes. For example, 500,000
					// bytes of .part data is discarded together with its record, and the project
					// then has no entry.
					if (fileSize < 1 * 1024 * 1024) // less then 1MB
					{
						dao.Delete(videoInfo.ProjectId);
						Log.Info("Temp files for project {ProjectId} were deleted, because file is less then 1MB [File size: {FilesSize}]", videoInfo.ProjectId, 
							fileSize);
					}
					else
					{
						// A cancelled result with Paused set makes GetVideoDownloadStatus report
						// Paused, so CanResumeVideoDownload accepts it as long as the temp file is
						// still there.
						var data = new VideoDownloadData
						{
							Info = videoInfo,
							Result = DownloaderResult.CreateCancelled(),
							Paused = true
						};
						videoData.Add(videoInfo.ProjectId, data);
					}
				}
				else
				{
					// A record with neither a video file nor temp files has nothing to resume, so
					// the stored record is removed and no entry is added.
					dao.Delete(videoInfo.ProjectId);
				}
			}
		}

		/// <summary>
		/// Deletes the stored data of all videos that contain partially downloaded (.part) temp files.
		/// Must be called when no download is in progress.
		/// </summary>
		public void RemoveAllTempFiles()
		{
			// This reads the stored records rather than the dictionary, so projects that were
			// never registered are cleaned up as well.
			foreach (var videoInfo in dao.LoadAll())
			{
				if (ContainsTempVideoFile(videoInfo.ProjectId))
				{
					videoData.Remove(videoInfo.ProjectId);
					dao.Delete(videoInfo.ProjectId);
					Log.Info("Video temp files for project {ProjectId} were deleted.", videoInfo.ProjectId);
				}
			}
		}

		public System.Collections.Generic.IReadOnlyList<RouteVideoInfo> GetVideoInfos()
		{
			var result = new System.Collections.Generic.List<RouteVideoInfo>();
			foreach (var data in videoData) result.Add(data.Value.Info);

			return result;
		}

		[CanBeNull]
		public RouteVideoInfo GetVideoInfo(string projectId)
		{
			return videoData.TryGetValue(projectId, out var videoDownloadData) ? videoDownloadData.Info : null;
		}

		/// <summary>
		/// Returns false only while Running is true. That flag stays set through the Pausing and
		/// Cancelling states until the background task finishes, so a delete right after a cancel
		/// can still be refused.
		/// </summary>
		public bool DeleteVideo(string projectId)
		{
			VideoDownloadData videoDownloadData = GetVideoDownloadData(projectId);
			if (videoDownloadData is {Running: true})
			{
				Log.Warn("Trying to delete video for project " + projectId + " while video download is in progress.");
				return false;
			}
			Log.Info("Deleting video for project " + projectId + "...");
			videoData.Remove(projectId);
			dao.Delete(projectId);
			return true;
		}

		/// <summary>
		/// Refuses when the project already has an entry, in any state. Such a project has to be
		/// deleted first. The task is started fire-and-forget, and the return value only says
		/// whether it was started.
		/// </summary>
		public bool StartVideoDownloadAsync(string projectId, RouteVideoData routeVideoData, int generation)
		{
			var videoInfo = GetVideoInfo(projectId);
			if (videoInfo != null) return false;

			// Clears any leftover files in the project directory before saving a new record with
			// Size 0, which makes the background task look up the size first.
			dao.Delete(projectId);
			videoInfo = CreateVideoInfo(projectId, routeVideoData, generation);
			dao.Save(videoInfo);
			StartVideoDownloadAsync(videoInfo).AsyncCall(null, null, name: "StartVideoDownloadAsync");

			return true;
		}

		public bool ResumeVideoDownloadAsync(string projectId)
		{
			if (!CanResumeVideoDownload(projectId))
			{
				return false;
			}

			var videoInfo = GetVideoInfo(projectId);
			// Resumes at the number of bytes already stored. For a paused download that is the
			// summed size of its .part files, for example 300,000,000, and the download restarts
			// from that offset.
			long from = GetVideoDownloadedBytes(projectId);
			StartVideoDownloadAsync(videoInfo, from).AsyncCall(null, null, name: "ResumeVideoDownloadAsync");

			return true;
		}

		public void PauseVideoDownload(string projectId)
		{
			CancelVideoDownload(projectId, true);
		}

		/// <summary>
		/// Pauses all currently running video downloads.
		/// </summary>
		/// <returns>The project ids of the videos whose download was paused.</returns>
		public System.Collections.Generic.List<string> PauseAllVideoDownloads()
		{
			var pausedVideoIds = new System.Collections.Generic.List<string>();
			foreach (string projectId in videoData.Keys)
			{
				if (GetVideoDownloadStatus(projectId) == RouteVideoDownloadStatus.Running)
				{
					PauseVideoDownload(projectId);
					pausedVideoIds.Add(projectId);
				}
			}

			Log.Info("{Name}: {PausedIds}", nameof(PauseAllVideoDownloads), pausedVideoIds);
			return pausedVideoIds;
		}

		public void CancelVideoDownload(string projectId)
		{
			CancelVideoDownload(projectId, false);
		}

		/// <summary>
		/// Shared by start and resume. It always replaces the project's entry with a fresh running
		/// one, holding a new downloader and a new token source, so an old result or token is never
		/// reused.
		/// </summary>
		private async Task StartVideoDownloadAsync(RouteVideoInfo videoInfo, long from = 0)
		{
			string filePath = GetVideoFilePath(videoInfo.ProjectId);
			FilesystemUtils.EnsureDirsForFile(filePath);
			// Dictionary.Add throws on a duplicate key, so the existing entry is removed first.
			videoData.Remove(videoInfo.ProjectId);
			var data = new VideoDownloadData
			{
				Info = videoInfo,
				Paused = false,
				Running = true,
				Downloader = new VideoDownloaderToFile(videoInfo, filePath, metricManager)
				{
					KeepTempFile = true,
					RetryPolicy = new DownloaderRetryPolicy(5, DownloaderRetryPolicy.ExpDelayGenerator),
					RequestTimeout = VideoDownloadRequestTimeout
				},
				CancellationTokenSource = new CancellationTokenSource()
			};
			videoData.Add(videoInfo.ProjectId, data);

			// The size lookup runs only while the size is unknown. A result of 0 or less is not
			// saved, so the next start or resume asks again, and progress stays at 0 until then.
			if (videoInfo.Size <= 0)
			{
				videoInfo.Size = await data.Downloader.GetFileSizeAsync(QueueId.Videos, data.CancellationTokenSource.Token);
				if (videoInfo.Size > 0)
				{
					dao.Save(videoInfo);
				}

				Log.Info("Video size for project {ProjectId} is {Size}", videoInfo.ProjectId, videoInfo.Size);
			}

			// LongRunning gives the download its own thread. Unwrap flattens the
			// Task<Task<DownloaderResult>> that the async lambda produces, so the await gets the
			// DownloaderResult itself.
			DownloaderResult downloaderResult = await Task.Factory.StartNew(async () =>
			{
				return await data.Downloader.DownloadAsync(QueueId.Videos, from, data.CancellationTokenSource.Token).ConfigureAwait(false);
			}, TaskCreationOptions.LongRunning).Unwrap().ConfigureAwait(false);
			data.Result = downloaderResult;
			// Running is cleared only here, after the downloader has returned, which is why the
			// status can show Pausing or Cancelling for a while after a cancel.
			data.Running = false;
			if (data.Result.IsError)
			{
				Log.Info("Video download {ProjectId} failed with error: {Result}", data.Info?.ProjectId, data.Result);
			}
			else if (data.Result.IsCancelled)
			{
				Log.Info("Video download {ProjectId} canceled/paused: {Result}", data.Info?.ProjectId, data.Result);
			}
			else if (!new FileInfo(data.Downloader.FilePath).Exists && !data.Paused)
			{
				Log.Error("Video download finished - downloaded video file does not exist [project - {ProjectId}, quality {Quality}]", videoInfo.ProjectId, videoInfo.Quality);
			}

			Execute.BeginOnUIThread(() => { DownloadCompleted(videoInfo.ProjectId); });
		}

		/// <summary>
		/// Only the Paused and Failed states can be resumed, and only if some .part file is still
		/// in the project directory.
		/// </summary>
		private bool CanResumeVideoDownload(string projectId)
		{
			switch (GetVideoDownloadStatus(projectId))
			{
				case RouteVideoDownloadStatus.Paused:
				case RouteVideoDownloadStatus.Failed:
					return ContainsTempVideoFile(projectId);
				default:
					return false;
			}
		}

		/// <summary>
		/// Only the first request changes anything. Once the token is cancelled, later pause or
		/// cancel calls are ignored, so a pause cannot be turned into a cancel while the download
		/// is stopping.
		/// </summary>
		private void CancelVideoDownload(string projectId, bool pause)
		{
			VideoDownloadData videoDownloadData = GetVideoDownloadData(projectId);
			var tokenSource = videoDownloadData?.CancellationTokenSource;
			if (tokenSource == null)
			{
				return;
			}

			if (!tokenSource.IsCancellationRequested)
			{
				videoDownloadData.Paused = pause;
				// The pause choice is passed on to the downloader's KeepTempFile, replacing the
				// true it was created with, before the token is cancelled.
				videoDownloadData.Downloader.KeepTempFile = pause;
				tokenSource.Cancel();
			}
		}

		/// <summary>
		/// Checks run in order: no entry, then an active download (which is Pausing or Cancelling
		/// once the token is cancelled), then the final result. For example, Running false with a
		/// cancelled result and Paused true gives Paused. Any result that matches nothing earlier,
		/// including an error, gives Failed.
		/// </summary>
		public RouteVideoDownloadStatus GetVideoDownloadStatus(string projectId)
		{
			VideoDownloadData videoDownloadData = GetVideoDownloadData(projectId);
			if (videoDownloadData == null)
			{
				return RouteVideoDownloadStatus.None;
			}

			if (videoDownloadData.Running) 
			{
				if (videoDownloadData.CancellationTokenSource.IsCancellationRequested)
				{
					return videoDownloadData.Paused ? RouteVideoDownloadStatus.Pausing : RouteVideoDownloadStatus.Cancelling;
				}
				else
				{
					return RouteVideoDownloadStatus.Running;
				}
			}

			if (videoDownloadData.Result.Status == DownloaderResultStatus.Success)
			{
				return RouteVideoDownloadStatus.Done;
			}
			
			if (videoDownloadData.Result.Status == DownloaderResultStatus.NotModified)
			{
				Log.Error(nameof(GetVideoDownloadStatus) + " should never be {DownloaderStatus}", DownloaderResultStatus.NotModified);
				return RouteVideoDownloadStatus.Failed;
			}

			if (videoDownloadData.Result.IsCancelled)
			{
				return videoDownloadData.Paused ? RouteVideoDownloadStatus.Paused : RouteVideoDownloadStatus.Cancelled;
			}

			return RouteVideoDownloadStatus.Failed;
		}

		/// <summary>
		/// With no entry, or with Size still 0, the progress Value is 0, because
		/// RouteVideoDownloadProgress returns 0 when TotalBytes is 0 or less.
		/// </summary>
		public RouteVideoDownloadProgress GetVideoDownloadProgress(string projectId)
		{
			RouteVideoInfo videoInfo = GetVideoInfo(projectId);
			if (videoInfo == null)
			{
				return new RouteVideoDownloadProgress();
			}
			else
			{
				return new RouteVideoDownloadProgress
				{
					DownloadedBytes = GetVideoDownloadedBytes(projectId),
					TotalBytes = videoInfo.Size
				};
			}
		}

		public bool ContainsVideoFile(string projectId)
		{
			return System.IO.File.Exists(GetVideoFilePath(projectId));
		}

		private bool IsValidVideoFile(string projectId, bool doLog = false)
		{
			if (!ContainsVideoFile(projectId))
			{
				return false;
			}
			if (GetVideoInfo(projectId) == null)
			{
				Log.Error("Video consistency check: null {Name}", "videoInfo");
				return false;
			}

			return true;
		}

		public string GetVideoFilePath(string projectId)
		{
			return System.IO.Path.Combine(dao.GetVideoDir(projectId), "video" + VideoExtension);
		}

		private bool ContainsTempVideoFile(string projectId)
		{
			return GetVideoTmpFilePath(projectId).Length > 0;
		}

		private string[] GetVideoTmpFilePath(string projectId)
		{
			return System.IO.Directory.GetFiles(dao.GetVideoDir(projectId), "*" + TempExtension + "*");
		}

		private VideoDownloadData GetVideoDownloadData(string projectId)
		{
			return videoData.TryGetValue(projectId, out var videoDownloadData) ? videoDownloadData : null;
		}

		/// <summary>
		/// Choose the byte count in order: a successful result gives the final video file size, a
		/// running download gives the downloader's live counter, and anything else gives the summed
		/// size of the temp files.
		/// </summary>
		private long GetVideoDownloadedBytes(string projectId)
		{
			if (GetVideoInfo(projectId) == null)
			{
				return 0;
			}

			VideoDownloadData videoDownloadData = GetVideoDownloadData(projectId);
			if (videoDownloadData == null)
			{
				return 0;
			}

			if (videoDownloadData.Result?.IsSuccess == true)
			{
				return GetVideoFileSize(projectId);
			}

			if (videoDownloadData.Running && videoDownloadData.Downloader != null)
			{
				return videoDownloadData.Downloader.DownloadedBytes;
			}

			long downloadedBytes;
			downloadedBytes = GetVideoTempFileSize(projectId);

			return downloadedBytes;
		}

		/// <summary>
		/// The pattern *.part* matches every file whose name contains .part, so several part files
		/// are added together. A file system error is logged and counts as 0 bytes.
		/// </summary>
		private long GetVideoTempFileSize(string projectId)
		{
			try
			{
				return GetVideoTmpFilePath(projectId).Sum(file => new System.IO.FileInfo(file).Length);
			}
			catch (Exception e)
			{
				Log.Warn(e, "Cannot count sum of temp file for project id: {ProjectId}", projectId);
				return 0;
			}
		}

		private long GetVideoFileSize(string projectId)
		{
			string file = GetVideoFilePath(projectId);
			if (System.IO.File.Exists(file))
			{
				var fileInfo = new System.IO.FileInfo(file);
				return fileInfo.Length;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Size starts at 0, which makes the background download ask the server for the file size
		/// before it transfers anything.
		/// </summary>
		private RouteVideoInfo CreateVideoInfo(string projectId, RouteVideoData routeVideoData, int generation)
		{
			return new RouteVideoInfo
			{
				ProjectId = projectId,
				Url = routeVideoData.Url,
				Size = 0,
				Quality = routeVideoData.Quality,
				Generation = generation,
				Fps = routeVideoData.Fps,
				OpticalFlowMaxCodedMagnitude = routeVideoData.OpticalFlowMaxCodedMagnitude
			};
		}

		/// <summary>
		/// Mutable state for one project. Running and the result are written by the background
		/// task, and Paused is written by CancelVideoDownload.
		/// </summary>
		private class VideoDownloadData
		{
			public RouteVideoInfo Info;
			public DownloaderResult Result;
			public bool Paused;
			public bool Running;
			public VideoDownloaderToFile Downloader;
			public CancellationTokenSource CancellationTokenSource;
		}
	}
}
