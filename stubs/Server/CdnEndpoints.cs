// Stand-in for the remote services the program calls, written from the program's calls in src/:
// the app CDN (AppConfig.CdnUrl: rrc/rrc-versions.json of AppVersionInfoApiGatewayOperation and the installer that
// AppVersionManager.DownloadInstaller fetches from its install_url) and the UGC output CDN (AppConfig.UGCCdnUrl:
// {taskId}/arData.zip, gps/gps_merge.gps, chunk_segments/…, wrongvisibilityframes, cloudsavedata…, out_video/….mp4 of
// RemoteProjectsManager), plain GET/HEAD with ETag/Last-Modified conditions and Range, as FileUrlCache and
// DownloaderToFile use them. Route videos (.mp4) come at a network's pace, so that their download can be watched and paused.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace Sydenor.Server
{
    public static class CdnEndpoints
    {
        private static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();
        private const long VideoBytesPerSecond = 8 << 20;

        public static void Map(WebApplication app, ServerState state)
        {
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/ugc-cdn") && context.Request.Path.Value.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.Body = new ThrottledStream(context.Response.Body, VideoBytesPerSecond);
                }

                await next();
            });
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

        // Writes at most bytesPerSecond on average.
        private sealed class ThrottledStream : Stream
        {
            private const int Chunk = 64 * 1024;
            private readonly Stream inner;
            private readonly long bytesPerSecond;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private long written;

            public ThrottledStream(Stream inner, long bytesPerSecond)
            {
                this.inner = inner;
                this.bytesPerSecond = bytesPerSecond;
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
            {
                for (int at = 0; at < buffer.Length; at += Chunk)
                {
                    var part = buffer.Slice(at, Math.Min(Chunk, buffer.Length - at));
                    await inner.WriteAsync(part, cancellationToken);
                    written += part.Length;
                    var due = TimeSpan.FromSeconds((double)written / bytesPerSecond) - clock.Elapsed;
                    if (due > TimeSpan.Zero)
                    {
                        await Task.Delay(due, cancellationToken);
                    }
                }
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
                WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

            public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
            public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
            public override void Flush() => inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
