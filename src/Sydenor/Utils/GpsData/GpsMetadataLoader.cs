/*
 * Parses an MP4 file's box structure by hand. The constructor scans the top-level boxes for moov,
 * reads that box whole into memory, and walks each trak to fill a Track with its header, handler,
 * sample format and sample tables. From the first video track it derives size, duration, frame
 * count, frame rate and bit rate. It keeps the telemetry track so that LoadMetadata can reopen the
 * file later and concatenate that track's samples, located through the chunk tables. A missing
 * moov box, a missing video track or a broken nested box raises DataImportException with
 * VideoOpenFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NLog;
using Sydenor.Backend.Project.DataImport;
using SydenorLib.Logging;

namespace Sydenor.Utils.GpsData
{
    /// <summary>
    /// Reads an MP4 (ISO BMFF) header: the video track's size, frame rate, bit rate, duration and frame count,
    /// and the GoPro telemetry track (handler 'meta', sample entry 'gpmd') whose samples are GPMF data.
    /// The file is opened only while reading; nothing is held open between calls.
    /// </summary>
    public class GpsMetadataLoader : IDisposable
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Kept because the file is reopened for each read.
        /// </summary>
        private readonly string videoPath;
        /// <summary>
        /// Null when the file has no 'meta'/'gpmd' track, or after Dispose.
        /// </summary>
        private Track metadataTrack;

        public GpsMetadataLoader(string videoPath) : this(videoPath, false)
        {
        }

        /// <param name="metadataRequired">Throw <see cref="DataImportErrorCode.VideoMetadataStreamNotFound"/> when the video has no GPMF track.</param>
        public GpsMetadataLoader(string videoPath, bool metadataRequired)
        {
            this.videoPath = videoPath;
            // Throws when there is no moov box or no usable video track, so a constructed loader
            // always has its video properties.
            ReadHeader();
            if (metadataRequired && metadataTrack == null)
            {
                throw new DataImportException($"No GPS metadata stream found in {videoPath}", DataImportErrorCode.VideoMetadataStreamNotFound);
            }
        }

        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }
        public double VideoFrameRate { get; private set; }
        /// <summary>Average bit rate of the video stream in bits per second.</summary>
        public long VideoBitRate { get; private set; }
        public TimeSpan VideoDuration { get; private set; }
        public long VideoFrameCount { get; private set; }

        /// <summary>The GPMF telemetry: all samples of the 'gpmd' track in order, or empty when there is none.</summary>
        public byte[] LoadMetadata()
        {
            if (metadataTrack == null)
            {
                return Array.Empty<byte>();
            }

            // FileShare.Read lets other readers open the file at the same time.
            using var file = new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var result = new MemoryStream();
            foreach (var (offset, size) in metadataTrack.Samples())
            {
                var buffer = new byte[size];
                file.Seek(offset, SeekOrigin.Begin);
                // With throwOnEndOfStream false, a sample cut off by the end of the file returns
                // fewer bytes, which is turned into a DataImportException.
                if (file.ReadAtLeast(buffer, size, false) != size)
                {
                    throw new DataImportException($"GPS metadata sample beyond the end of {videoPath}", DataImportErrorCode.VideoOpenFailed);
                }
                result.Write(buffer, 0, size);
            }
            return result.ToArray();
        }

        public void Dispose()
        {
            // Only drops the track, and LoadMetadata then returns an empty array. No file handle
            // is held.
            metadataTrack = null;
        }

        private void ReadHeader()
        {
            byte[] moov = null;
            using (var file = new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // 16 bytes, so the 64-bit largesize fits after the 8-byte header.
                var header = new byte[16];
                while (moov == null && file.Length - file.Position >= 8)
                {
                    var start = file.Position;
                    file.ReadExactly(header, 0, 8);
                    // Big-endian 32-bit size followed by the type. Size 1 means a 64-bit size
                    // follows, giving a 16-byte header. Size 0 means the box runs to the end of
                    // the file.
                    long size = ReadUInt32(header, 0);
                    var type = Encoding.ASCII.GetString(header, 4, 4);
                    var headerSize = 8;
                    if (size == 1)
                    {
                        file.ReadExactly(header, 8, 8);
                        size = (long)ReadUInt64(header, 8);
                        headerSize = 16;
                    }
                    else if (size == 0)
                    {
                        size = file.Length - start;
                    }

                    // A size smaller than its header or running past the end stops the scan, which
                    // leaves moov null and raises the exception below.
                    if (size < headerSize || start + size > file.Length)
                    {
                        break;
                    }

                    if (type == "moov")
                    {
                        // Holds only the payload, so the child offsets below start at 0.
                        moov = new byte[size - headerSize];
                        file.ReadExactly(moov, 0, moov.Length);
                    }
                    // Jumps to the next sibling box, whether or not this one was read.
                    file.Position = start + size;
                }
            }

            if (moov == null)
            {
                throw new DataImportException($"Not a readable MP4 video (no moov box): {videoPath}", DataImportErrorCode.VideoOpenFailed);
            }

            // Only direct trak children of moov are read.
            var tracks = Children(moov, 0, moov.Length).Where(b => b.Type == "trak").Select(b => ReadTrack(moov, b)).ToList();
            var video = tracks.FirstOrDefault(t => t.Handler == "vide");
            metadataTrack = tracks.FirstOrDefault(t => t.Handler == "meta" && t.Format == "gpmd");
            // A TimeScale of 0 would divide by zero below.
            if (video == null || video.TimeScale == 0 || video.SampleSizes.Count == 0)
            {
                throw new DataImportException($"No video stream found in {videoPath}", DataImportErrorCode.VideoOpenFailed);
            }

            // mdhd units: a Duration of 900900 at TimeScale 30000 gives 30.03 s.
            var seconds = (double)video.Duration / video.TimeScale;
            VideoWidth = video.Width;
            VideoHeight = video.Height;
            VideoDuration = TimeSpan.FromSeconds(seconds);
            VideoFrameCount = video.SampleSizes.Count;
            // the most common frame duration gives the nominal rate (30000/1001, not a rounded average)
            var delta = video.Deltas.GroupBy(d => d).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
            // A frame duration of 1001 at 30000 gives 29.97 fps. Without stts deltas, it falls
            // back to the average frames per second.
            VideoFrameRate = delta > 0 ? (double)video.TimeScale / delta : VideoFrameCount / seconds;
            // All sample bytes, times 8, over the duration. 37,537,500 bytes over 30.03 s gives
            // 10,000,000 b/s.
            VideoBitRate = seconds > 0 ? (long)(video.SampleSizes.Sum(s => (long)s) * 8 / seconds) : 0;
            Log.Debug($"Video {videoPath}: {VideoWidth}x{VideoHeight}, {VideoFrameRate:F3} fps, {VideoBitRate} b/s, {VideoDuration}, {VideoFrameCount} frames, GPMF track: {metadataTrack != null}");
        }

        private static Track ReadTrack(byte[] data, Box trak)
        {
            var track = new Track();
            foreach (var box in Descendants(data, trak))
            {
                var p = box.Start;
                // Full boxes start with a version byte and three flag bytes. The offsets below
                // count from this payload start.
                var version = data[p];
                switch (box.Type)
                {
                    case "tkhd":
                        // width and height (16.16 fixed point) end the box in both versions
                        track.Width = (int)(ReadUInt32(data, box.End - 8) >> 16);
                        track.Height = (int)(ReadUInt32(data, box.End - 4) >> 16);
                        break;
                    case "mdhd":
                        // Version 1 has 64-bit creation and modification times, which moves the
                        // timescale from offset 12 to 20 and makes the duration 64-bit at 24
                        // instead of 32-bit at 16.
                        track.TimeScale = ReadUInt32(data, p + (version == 1 ? 20 : 12));
                        track.Duration = version == 1 ? (long)ReadUInt64(data, p + 24) : ReadUInt32(data, p + 16);
                        break;
                    case "hdlr":
                        // the first one is the media handler (mdia); QuickTime files have a data handler in minf too
                        track.Handler ??= Encoding.ASCII.GetString(data, p + 8, 4);
                        break;
                    case "stsd":
                        // Skips version/flags, the entry count and the first entry's size, so only
                        // the first sample entry's format is read.
                        track.Format = Encoding.ASCII.GetString(data, p + 12, 4);
                        break;
                    case "stts":
                        // Expands each (count, delta) pair into one delta per sample: an entry of
                        // (300, 1001) adds 300 copies of 1001.
                        for (var i = 0; i < ReadUInt32(data, p + 4); i++)
                        {
                            var count = ReadUInt32(data, p + 8 + i * 8);
                            track.Deltas.AddRange(Enumerable.Repeat(ReadUInt32(data, p + 12 + i * 8), (int)count));
                        }
                        break;
                    case "stsz":
                        // A nonzero common sample size means every sample has that size and no
                        // per-sample table follows.
                        var sampleSize = ReadUInt32(data, p + 4);
                        var sampleCount = (int)ReadUInt32(data, p + 8);
                        for (var i = 0; i < sampleCount; i++)
                        {
                            track.SampleSizes.Add(sampleSize != 0 ? sampleSize : ReadUInt32(data, p + 12 + i * 4));
                        }
                        break;
                    case "stsc":
                        // Each entry is 12 bytes: first chunk, samples per chunk and a description
                        // index that is not read.
                        for (var i = 0; i < ReadUInt32(data, p + 4); i++)
                        {
                            track.SampleToChunk.Add((ReadUInt32(data, p + 8 + i * 12), ReadUInt32(data, p + 12 + i * 12)));
                        }
                        break;
                    case "stco":
                    case "co64":
                        // stco stores 32-bit chunk offsets, co64 stores 64-bit ones.
                        var wide = box.Type == "co64";
                        for (var i = 0; i < ReadUInt32(data, p + 4); i++)
                        {
                            track.ChunkOffsets.Add(wide ? (long)ReadUInt64(data, p + 8 + i * 8) : ReadUInt32(data, p + 8 + i * 4));
                        }
                        break;
                }
            }
            return track;
        }

        /// <summary>
        /// The only boxes descended into. tkhd sits directly in trak, mdhd and hdlr in mdia, and
        /// the sample tables in stbl. Other nested boxes are listed but not entered.
        /// </summary>
        private static readonly HashSet<string> Containers = new HashSet<string> { "mdia", "minf", "stbl" };

        private static IEnumerable<Box> Descendants(byte[] data, Box parent)
        {
            foreach (var box in Children(data, parent.Start, parent.End))
            {
                yield return box;
                if (Containers.Contains(box.Type))
                {
                    foreach (var inner in Descendants(data, box))
                    {
                        yield return inner;
                    }
                }
            }
        }

        /// <summary>
        /// Walks sibling boxes between start and end with the same size rules as the top-level
        /// scan. Size 0 extends to the parent's end. Unlike that scan, a bad size throws here.
        /// </summary>
        private static IEnumerable<Box> Children(byte[] data, int start, int end)
        {
            var offset = start;
            while (end - offset >= 8)
            {
                long size = ReadUInt32(data, offset);
                var headerSize = 8;
                if (size == 1)
                {
                    size = (long)ReadUInt64(data, offset + 8);
                    headerSize = 16;
                }
                else if (size == 0)
                {
                    size = end - offset;
                }

                if (size < headerSize || size > end - offset)
                {
                    throw new DataImportException($"Broken MP4 box at offset {offset}", DataImportErrorCode.VideoOpenFailed);
                }

                // Start points past the header, and End is the exclusive end of the box.
                yield return new Box(Encoding.ASCII.GetString(data, offset + 4, 4), offset + headerSize, offset + (int)size);
                offset += (int)size;
            }
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            // Big-endian, as MP4 stores integers.
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        private static ulong ReadUInt64(byte[] data, int offset)
        {
            // The high 32 bits come first.
            return (ulong)ReadUInt32(data, offset) << 32 | ReadUInt32(data, offset + 4);
        }

        private readonly struct Box
        {
            public Box(string type, int start, int end)
            {
                Type = type;
                Start = start;
                End = end;
            }

            public string Type { get; }
            /// <summary>Offset of the payload (after the header).</summary>
            public int Start { get; }
            public int End { get; }
        }

        private class Track
        {
            public int Width;
            public int Height;
            public uint TimeScale;
            public long Duration;
            public string Handler;
            public string Format;
            public readonly List<uint> Deltas = new List<uint>();
            public readonly List<uint> SampleSizes = new List<uint>();
            public readonly List<(uint FirstChunk, uint SamplesPerChunk)> SampleToChunk = new List<(uint, uint)>();
            public readonly List<long> ChunkOffsets = new List<long>();

            /// <summary>File offset and size of every sample, through the chunk tables.</summary>
            public IEnumerable<(long Offset, int Size)> Samples()
            {
                var sample = 0;
                // Stops when either the chunks or the sample sizes run out.
                for (var chunk = 0; chunk < ChunkOffsets.Count && sample < SampleSizes.Count; chunk++)
                {
                    // the last stsc entry whose first chunk (1-based) is at or before this chunk applies
                    var perChunk = SampleToChunk.LastOrDefault(e => e.FirstChunk <= chunk + 1).SamplesPerChunk;
                    var offset = ChunkOffsets[chunk];
                    for (var i = 0; i < perChunk && sample < SampleSizes.Count; i++, sample++)
                    {
                        // Samples within a chunk are contiguous, so each sample starts where the
                        // previous one ended.
                        yield return (offset, (int)SampleSizes[sample]);
                        offset += SampleSizes[sample];
                    }
                }
            }
        }
    }
}
