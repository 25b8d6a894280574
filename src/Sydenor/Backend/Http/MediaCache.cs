using System;
using System.IO;
using Caliburn.Micro;
using NLog;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;
using SydenorLib.Logging;
using SydenorLib.Utils;

namespace Sydenor.Backend.Http
{
    /// <summary>
    /// Images by URL for the UI, kept as files by a <see cref="FileUrlCache"/> in <c>&lt;DataDir&gt;/media</c>.
    /// <see cref="Get"/> answers at once with what is on disk and refreshes in the background; a refreshed item
    /// is announced by <see cref="ItemRefreshed"/> on the UI thread.
    /// </summary>
    public static class MediaCache
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private static readonly object Sync = new object();
        private static FileUrlCache cache;

        public static event EventHandler<MediaCacheEventArgs> ItemRefreshed;

        /// <summary>The cached bytes of <paramref name="url"/>, or null when not downloaded yet.</summary>
        public static byte[] Get(string url)
        {
            // Files are named by the hash of the URL, so every URL gives a usable file name.
            // Refreshes go through the Models queue, two requests at a time.
            string filePath = GetCache().GetAndRefresh(SimpleHasher.HashUtf8(url), url, QueueId.Models);
            return ReadFile(filePath);
        }

        private static FileUrlCache GetCache()
        {
            // The lock makes concurrent first calls create and load a single cache and subscribe
            // to it only once.
            lock (Sync)
            {
                if (cache == null)
                {
                    cache = new FileUrlCache(Path.Combine(AppConfig.DataDir, "media"), TimeSpan.FromDays(1), TimeSpan.FromDays(30));
                    cache.Load();
                    cache.ItemRefreshed += OnItemRefreshed;
                }

                return cache;
            }
        }

        private static void OnItemRefreshed(object sender, FileUrlCacheEventArgs e)
        {
            byte[] data = ReadFile(e.FilePath);
            if (data != null)
            {
                // The file is read on the refreshing thread. Only raising the event is moved to
                // the UI thread, and the sender is null because the class is static.
                Execute.BeginOnUIThread(() => ItemRefreshed?.Invoke(null, new MediaCacheEventArgs(e.Url, data)));
            }
        }

        private static byte[] ReadFile(string filePath)
        {
            try
            {
                // A file deleted between the check and the read raises FileNotFoundException,
                // which is an IOException and is caught below.
                return File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
            }
            catch (IOException e)
            {
                Log.Warn(e, "Cached media file cannot be read: {FilePath}", filePath);
                return null;
            }
        }
    }
}
