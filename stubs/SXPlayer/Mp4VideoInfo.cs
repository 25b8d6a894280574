// Stand-in for the native SXPlayer plugin (SydenorLib.Video.SXPlayer), renders nothing.
// A small MP4 box reader: finds moov and reads the first video track's size (tkhd), timing (mdhd, stts)
// and sample count (stsz). Local paths, file:// and http(s) URLs (range requests) are read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using UnityEngine;

namespace SydenorLib.Video.SXPlayer
{
    internal sealed class Mp4VideoInfo
    {
        public double Duration { get; private set; }

        public double FrameRate { get; private set; }

        public long FrameCount { get; private set; }

        public Vector2Int FrameSize { get; private set; }

        public static Mp4VideoInfo Read(string url, CancellationToken ct)
        {
            using (var source = Mp4Source.Open(url, ct))
            {
                return Parse(FindMoov(source, ct), url);
            }
        }

        private static byte[] FindMoov(Mp4Source source, CancellationToken ct)
        {
            long pos = 0;
            while (pos + 8 <= source.Length)
            {
                ct.ThrowIfCancellationRequested();
                byte[] h = source.Read(pos, (int)Math.Min(16, source.Length - pos));
                long size = U32(h, 0);
                string type = Encoding.ASCII.GetString(h, 4, 4);
                int header = 8;
                if (size == 1 && h.Length == 16)
                {
                    size = (long)U64(h, 8);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = source.Length - pos;
                }

                if (!IsBoxType(type) || size < header || pos + size > source.Length)
                {
                    throw new InvalidDataException($"Not an MP4 file: bad box at offset {pos}.");
                }

                if (type == "moov")
                {
                    return source.Read(pos + header, checked((int)(size - header)));
                }

                pos += size;
            }

            throw new InvalidDataException("Not an MP4 file: no moov box.");
        }

        private static Mp4VideoInfo Parse(byte[] moov, string url)
        {
            var info = new Mp4VideoInfo();
            foreach (var (type, start, end) in Children(moov, 0, moov.Length))
            {
                if (type == "mvhd")
                {
                    var (timescale, duration) = ReadTimescaleAndDuration(moov, start);
                    info.Duration = timescale > 0 ? (double)duration / timescale : 0;
                }
                else if (type == "trak" && info.FrameCount == 0)
                {
                    ReadVideoTrack(moov, start, end, info);
                }
            }

            if (info.FrameCount == 0)
            {
                throw new InvalidDataException($"No video track in {url}.");
            }

            return info;
        }

        private static void ReadVideoTrack(byte[] d, int start, int end, Mp4VideoInfo info)
        {
            var size = Vector2Int.zero;
            uint timescale = 0;
            ulong mediaDuration = 0;
            string handler = null;
            long sttsCount = 0, sttsDuration = 0, stszCount = 0;

            foreach (var (type, s, e) in Children(d, start, end))
            {
                if (type == "tkhd")
                {
                    // width and height are the last two 16.16 fixed-point fields of tkhd
                    size = new Vector2Int((int)(U32(d, e - 8) >> 16), (int)(U32(d, e - 4) >> 16));
                }
                else if (type == "mdia")
                {
                    foreach (var (mt, ms, me) in Children(d, s, e))
                    {
                        if (mt == "mdhd")
                        {
                            (timescale, mediaDuration) = ReadTimescaleAndDuration(d, ms);
                        }
                        else if (mt == "hdlr")
                        {
                            handler = Encoding.ASCII.GetString(d, ms + 8, 4);
                        }
                        else if (mt == "minf")
                        {
                            foreach (var (st, ss, se) in Children(d, ms, me))
                            {
                                foreach (var (bt, bs, be) in st == "stbl" ? Children(d, ss, se) : Array.Empty<(string, int, int)>())
                                {
                                    if (bt == "stts")
                                    {
                                        uint entries = U32(d, bs + 4);
                                        for (int i = 0; i < entries; i++)
                                        {
                                            long count = U32(d, bs + 8 + i * 8);
                                            sttsCount += count;
                                            sttsDuration += count * U32(d, bs + 12 + i * 8);
                                        }
                                    }
                                    else if (bt == "stsz")
                                    {
                                        stszCount = U32(d, bs + 8);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (handler != "vide")
            {
                return;
            }

            info.FrameSize = size;
            info.FrameCount = stszCount > 0 ? stszCount : sttsCount;
            double seconds = timescale == 0 ? 0 : (double)(sttsDuration > 0 ? sttsDuration : (long)mediaDuration) / timescale;
            if (seconds <= 0)
            {
                seconds = info.Duration;
            }

            info.FrameRate = seconds > 0 ? info.FrameCount / seconds : 0;
        }

        // mvhd and mdhd share the layout: version/flags, times, timescale, duration (32 or 64 bits by version)
        private static (uint, ulong) ReadTimescaleAndDuration(byte[] d, int start)
        {
            return d[start] == 1
                ? (U32(d, start + 20), U64(d, start + 24))
                : (U32(d, start + 12), U32(d, start + 16));
        }

        // The child boxes in d[start..end): type, content start, box end.
        private static IEnumerable<(string, int, int)> Children(byte[] d, int start, int end)
        {
            int pos = start;
            while (pos + 8 <= end)
            {
                long size = U32(d, pos);
                int header = 8;
                if (size == 1)
                {
                    size = (long)U64(d, pos + 8);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - pos;
                }

                if (size < header || pos + size > end)
                {
                    throw new InvalidDataException($"Not an MP4 file: bad box inside moov at {pos}.");
                }

                yield return (Encoding.ASCII.GetString(d, pos + 4, 4), pos + header, (int)(pos + size));
                pos += (int)size;
            }
        }

        private static bool IsBoxType(string type)
        {
            foreach (char c in type)
            {
                if (c < 0x20 || c > 0x7E)
                {
                    return false;
                }
            }

            return true;
        }

        private static uint U32(byte[] d, int i)
        {
            return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
        }

        private static ulong U64(byte[] d, int i)
        {
            return (ulong)U32(d, i) << 32 | U32(d, i + 4);
        }
    }

    internal abstract class Mp4Source : IDisposable
    {
        public long Length { get; protected set; }

        public static Mp4Source Open(string url, CancellationToken ct)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    return new HttpSource(uri, ct);
                }

                if (uri.IsFile)
                {
                    url = uri.LocalPath;
                }
            }

            return new FileSource(url);
        }

        public abstract byte[] Read(long offset, int count);

        public virtual void Dispose()
        {
        }

        private sealed class FileSource : Mp4Source
        {
            private readonly FileStream stream;

            public FileSource(string path)
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Length = stream.Length;
            }

            public override byte[] Read(long offset, int count)
            {
                var buffer = new byte[count];
                stream.Position = offset;
                stream.ReadExactly(buffer, 0, count);
                return buffer;
            }

            public override void Dispose()
            {
                stream.Dispose();
            }
        }

        // Reads byte ranges; a server that ignores Range sends the whole file, which is then kept.
        private sealed class HttpSource : Mp4Source
        {
            private static readonly HttpClient Client = new HttpClient();
            private readonly Uri uri;
            private readonly CancellationToken ct;
            private byte[] whole;

            public HttpSource(Uri uri, CancellationToken ct)
            {
                this.uri = uri;
                this.ct = ct;
                Length = long.MaxValue;
                Read(0, 8);
            }

            public override byte[] Read(long offset, int count)
            {
                if (whole == null)
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        request.Headers.Range = new RangeHeaderValue(offset, offset + count - 1);
                        using (var response = Client.Send(request, ct))
                        {
                            response.EnsureSuccessStatusCode();
                            var body = new MemoryStream();
                            response.Content.ReadAsStream(ct).CopyTo(body);
                            if (response.StatusCode == HttpStatusCode.PartialContent)
                            {
                                Length = response.Content.Headers.ContentRange?.Length ?? Length;
                                return body.ToArray();
                            }

                            whole = body.ToArray();
                            Length = whole.Length;
                        }
                    }
                }

                var part = new byte[Math.Max(0, Math.Min(count, whole.Length - offset))];
                Array.Copy(whole, offset, part, 0, part.Length);
                return part;
            }
        }
    }
}
