// Stand-in for the remote services the program calls, written from the program's calls in src/:
// the app CDN (AppConfig.CdnUrl: rrc/rrc-versions.json of AppVersionInfoApiGatewayOperation and the installer that
// AppVersionManager.DownloadInstaller fetches from its install_url) and the UGC output CDN (AppConfig.UGCCdnUrl:
// {taskId}/arData.zip, gps/gps_merge.gps, chunk_segments/…, wrongvisibilityframes, cloudsavedata…, out_video/….mp4 of
// RemoteProjectsManager), plain GET/HEAD with ETag/Last-Modified conditions and Range, as FileUrlCache and
// DownloaderToFile use them.
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace Sydenor.Server
{
    public static class CdnEndpoints
    {
        private static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();

        public static void Map(WebApplication app, ServerState state)
        {
            var methods = new[] { HttpMethods.Get, HttpMethods.Head };
            app.MapMethods("/cdn/{**path}", methods, (string path) => ServeFile(state.CdnDir, path));
            app.MapMethods("/ugc-cdn/{**path}", methods, (string path) => ServeFile(state.OutputDir, path));
        }

        private static IResult ServeFile(string root, string path)
        {
            string file = ServerState.SafePath(root, path);
            if (file == null || !File.Exists(file))
            {
                return Results.NotFound();
            }

            var info = new FileInfo(file);
            if (!ContentTypes.TryGetContentType(file, out var contentType))
            {
                contentType = "application/octet-stream";
            }

            var etag = new EntityTagHeaderValue($"\"{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}\"");
            return Results.File(file, contentType, lastModified: new DateTimeOffset(info.LastWriteTimeUtc), entityTag: etag,
                enableRangeProcessing: true);
        }
    }
}
