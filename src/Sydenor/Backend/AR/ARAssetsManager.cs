using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;
using SydenorLib.Logging;

namespace Sydenor.Backend.AR
{
    /// <summary>
    /// The catalogue of 3D assets (gzip JSON list from the app CDN, kept at ar/assets_list/assets_data) and the asset model files.
    /// </summary>
    public class ARAssetsManager
    {
        /// <summary>
        /// The catalogue on the app CDN; the asset editor exports it as ugc_models_prod.
        /// </summary>
        public const string AssetsListRelativeUrl = "ar/ugc_models_prod";

        /// <summary>
        /// The key repeats the path of ARDao.AssetsListFilePath relative to ARDir.
        /// LoadAssetsListAsync reads that path right after the cache call.
        /// </summary>
        private const string AssetsListKey = "assets_list/" + ARDao.AssetsListFileName;

        private static readonly ILogger Log = SydenorLogger.GetLogger();

        private readonly ARDao dao = new ARDao();
        private readonly FileUrlCache listCache;
        private readonly FileUrlCache assetsCache;

        public ARAssetsManager()
        {
            // Both caches load their stored state at construction, so creating the manager touches
            // disk. The list goes stale after an hour, asset files after seven days.
            listCache = new FileUrlCache(dao.ARDir, TimeSpan.FromHours(1), TimeSpan.FromDays(180));
            listCache.Load();
            assetsCache = new FileUrlCache(dao.AssetsDir, TimeSpan.FromDays(7), TimeSpan.FromDays(180));
            assetsCache.Load();
        }

        /// <summary>
        /// Refreshes the catalogue from the CDN when it is older than an hour; null when there is none.
        /// </summary>
        public async Task<List<ARAssetData>> LoadAssetsListAsync(CancellationToken ct)
        {
            try
            {
                var url = AppConfig.ResolveCdnUri(AssetsListRelativeUrl).ToString();
                // Only cancellation escapes. Any other download failure leaves the stored list in
                // use.
                await listCache.GetAsync(AssetsListKey, url, QueueId.Models, ct).ConfigureAwait(true);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log.Warn(e, "Assets list download failed, the stored one is used.");
            }

            // Null only when no list was ever stored. A corrupt stored file throws from
            // LoadAssetsList.
            return File.Exists(dao.AssetsListFilePath) ? dao.LoadAssetsList() : null;
        }

        /// <summary>
        /// The catalogue (from the CDN, or from the given file) with the local file of every asset (null where the download failed).
        /// </summary>
        public async Task<List<(ARAssetData, string)>> LoadDataAndPathSync(CancellationToken ct, string path = null)
        {
            // A given path skips the CDN entirely.
            var assets = string.IsNullOrEmpty(path) ? await LoadAssetsListAsync(ct) : dao.LoadAssetsList(path);
            if (assets == null)
            {
                throw new Exception("Loading assets list failed.");
            }

            // All downloads run at once. WhenAll keeps input order, so files[i] belongs to
            // assets[i]. A failed file becomes null, but cancellation faults the whole call.
            var files = await Task.WhenAll(assets.Select(a => GetAssetFileAsync(a.AssetUrl, ct: ct)));
            return assets.Select((a, i) => (a, files[i])).ToList();
        }

        /// <summary>
        /// Local path of the asset's model file, downloaded when missing or stale (always checked when forced); null when unavailable.
        /// </summary>
        public async Task<string> GetAssetFileAsync(string assetUrl, bool force = false, CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(assetUrl))
            {
                return null;
            }

            try
            {
                var uri = AppConfig.ResolveCdnUri(assetUrl);
                // The key joins the URL path segments with underscores, and the query string is
                // ignored. Example: /ar/models/tree.glb becomes ar_models_tree.glb.
                var key = string.Join("_", uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries));
                var filePath = force
                    ? await assetsCache.GetRefreshedAsync(key, uri.ToString(), QueueId.Models, ct).ConfigureAwait(true)
                    : await assetsCache.GetAsync(key, uri.ToString(), QueueId.Models, ct).ConfigureAwait(true);

                // A path the cache reports but that is not on disk is treated as unavailable.
                return File.Exists(filePath) ? filePath : null;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log.Warn(e, "Asset file download failed: {Url}", assetUrl);
                return null;
            }
        }

        public void SaveAssetsList(List<ARAssetData> assets, string path)
        {
            if (!dao.SaveAssetsList(assets, path))
            {
                Log.Error("Saving assets list failed: {Path}", path);
            }
        }
    }
}
