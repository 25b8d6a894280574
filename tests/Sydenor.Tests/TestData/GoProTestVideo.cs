/*
 * Builds synthetic test fixtures: a GoPro-style MP4 and a matching GPX track. Write assembles
 * every box in memory with the Box/Full/Cat helpers, all integers big-endian. It places each
 * second's GPMF sample at the start of mdat, then the zero-filled video frames. Chunk offsets are
 * computed from that layout before moov is written last. Gpmf builds one KLV sample per second.
 * WriteGpx emits points with the same start, 1e-5 degree step and 0.1 s spacing as the GPS5 track.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Sydenor.Tests.TestData
{
    /// <summary>
    /// Writes small but well-formed GoPro-like MP4 files: ftyp, mdat, moov with an avc1 video track (frames are
    /// zero bytes of the size the bit rate implies, not decodable) and a 'gpmd' track with one GPMF sample per second:
    /// DEVC { STRM { TSMP, SCAL, GYRO (200 Hz) }, STRM { TSMP, SCAL, GPSF, GPSU, GPSP, GPS5 (10 Hz) } }.
    /// GPS starts at (Lat0, Lon0), moves 0.00001 deg north per point at altitude 250 m; GYRO raw (939, -469, i) with SCAL 939.
    /// </summary>
    public static class GoProTestVideo
    {
        public const double Lat0 = 50.0, Lon0 = 14.0, GyroScale = 939;
        public const int GpsPerSecond = 10, GyroPerSecond = 200;
        public static readonly DateTime DefaultStart = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);

        public static void Write(string path, int seconds = 3, int width = 2704, int height = 1520, int fpsTimeScale = 30000,
            int frameDelta = 1001, double bitRateMbps = 25, DateTime? start = null, int gpsFix = 3, bool withGps = true, bool brokenGpmf = false)
        {
            var startTime = start ?? DefaultStart;
            // Frame count is truncated: for example, 3 * 30000 / 1001 = 89.9 gives 89 frames.
            var frames = (int)((long)seconds * fpsTimeScale / frameDelta);
            // Bytes per frame at the given bit rate: 25e6 / 8 * 1001 / 30000 = 104270.8, truncated
            // to 104270.
            var frameSize = (uint)(bitRateMbps * 1e6 / 8 * frameDelta / fpsTimeScale);
            var gpmf = Enumerable.Range(0, withGps ? seconds : 0).Select(s => Gpmf(s, startTime.AddSeconds(s), gpsFix)).ToList();
            if (brokenGpmf && gpmf.Count > 0)
            {
                // Byte 6 is the high byte of the DEVC header's 16-bit repeat count, which follows
                // the 4-byte key and the type and size bytes.
                gpmf[0][6] = 0xFF; // DEVC claims more data than the sample holds
            }

            var ftyp = Box("ftyp", Ascii("mp41"), U32(0), Ascii("mp41isom"));
            // The ftyp box is followed by the 8-byte mdat header (size, "mdat"), so the first GPMF
            // sample starts here.
            var dataStart = ftyp.Length + 8L;
            // Sample i starts after all earlier samples, at dataStart plus the lengths of samples
            // 0..i-1.
            var gpmfOffsets = gpmf.Select((g, i) => (uint)(dataStart + gpmf.Take(i).Sum(x => x.Length))).ToList();
            // The video frames follow the last GPMF sample in mdat.
            var videoOffset = dataStart + gpmf.Sum(g => g.Length);
            // The size includes mdat's own 8-byte header.
            var mdatSize = 8 + gpmf.Sum(g => (long)g.Length) + (long)frames * frameSize;

            var avc1 = Box("avc1", new byte[6], U16(1), new byte[16], U16(width), U16(height), U32(0x480000), U32(0x480000),
                U32(0), U16(1), new byte[32], U16(24), U16(0xFFFF),
                Box("avcC", new byte[] { 1, 100, 0, 51, 0xFF, 0xE1, 0, 5, 0x67, 100, 0, 51, 0xAC, 1, 0, 4, 0x68, 0xEE, 0x3C, 0x80 }));
            // All frames sit in one chunk: stsc maps chunk 1 to `frames` samples, stsz gives one
            // constant size, and stco holds the single offset.
            var video = Track(1, width, height, fpsTimeScale, (long)frames * frameDelta, "vide", Box("vmhd", U32(1), new byte[8]), avc1,
                Full("stts", U32(1), U32((uint)frames), U32((uint)frameDelta)),
                Full("stsc", U32(1), U32(1), U32((uint)frames), U32(1)),
                Full("stsz", U32(frameSize), U32((uint)frames)),
                Full("stco", U32(1), U32((uint)videoOffset)));
            var tracks = new List<byte[]> { video };
            if (withGps)
            {
                // Timescale 1000 with 1000 ticks per sample makes each GPMF sample one second
                // long. There is one sample per chunk, so stco lists every sample's offset.
                tracks.Add(Track(2, 0, 0, 1000, seconds * 1000L, "meta", Full("nmhd"), Box("gpmd", new byte[6], U16(1)),
                    Full("stts", U32(1), U32((uint)seconds), U32(1000)),
                    Full("stsc", U32(1), U32(1), U32(1), U32(1)),
                    Full("stsz", U32(0), U32((uint)seconds), Cat(gpmf.Select(g => U32((uint)g.Length)))),
                    Full("stco", U32((uint)seconds), Cat(gpmfOffsets.Select(U32)))));
            }
            // Movie timescale 1000, duration in milliseconds; the final field is the next free
            // track id, 3.
            var mvhd = Full("mvhd", U32(0), U32(0), U32(1000), U32((uint)(seconds * 1000)), U32(0x10000), U16(0x100), new byte[10],
                Matrix(), new byte[24], U32(3));
            var moov = Box("moov", mvhd, Cat(tracks));

            using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
            file.Write(ftyp);
            file.Write(U32((uint)mdatSize));
            file.Write(Ascii("mdat"));
            gpmf.ForEach(g => file.Write(g));
            // Extending the length fills the frame area with zeros. Position must then be moved to
            // the new end so that moov is written after the frames.
            file.SetLength(file.Length + (long)frames * frameSize); // zero frames, sparse where the file system allows
            file.Position = file.Length;
            file.Write(moov);
        }

        /// <summary>A GPX 1.1 track of <paramref name="count"/> points 0.1 s apart, with GpsAccuracy/GpsFix comments if asked.</summary>
        public static void WriteGpx(string path, int count = 30, DateTime? start = null, bool withComments = true)
        {
            var startTime = start ?? DefaultStart;
            var points = Enumerable.Range(0, count).Select(i => string.Format(CultureInfo.InvariantCulture,
                "<trkpt lat=\"{0}\" lon=\"{1}\"><ele>250</ele><time>{2:yyyy-MM-ddTHH:mm:ss.fffZ}</time>{3}</trkpt>",
                Lat0 + i * 1e-5, Lon0, startTime.AddSeconds(i * 0.1), withComments ? "<cmt>GpsAccuracy: 150; GpsFix: 3</cmt>" : ""));
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<gpx version=\"1.1\" creator=\"test\" xmlns=\"http://www.topografix.com/GPX/1/1\">" +
                "<trk><name>test</name><trkseg>" + string.Concat(points) + "</trkseg></trk></gpx>");
        }

        private static byte[] Gpmf(int second, DateTime time, int gpsFix)
        {
            var gyro = Cat(Enumerable.Range(0, GyroPerSecond).Select(i => Cat(S16(939), S16(-469), S16((short)i))));
            // Each GPS5 entry is lat, lon (times 1e7, rounded), then 250000, 11100, 11100. Under
            // SCAL (1e7, 1e7, 1000, 1000, 100) these read as 250 m, 11.1 and 111. For example,
            // second 1, point 2 gives 50.00012, stored as 500001200.
            var gps = Cat(Enumerable.Range(0, GpsPerSecond).Select(i => Cat(new[] { Lat0 + (second * GpsPerSecond + i) * 1e-5, Lon0 }
                .Select(d => U32((uint)(int)Math.Round(d * 1e7))).Concat(new[] { U32(250000), U32(11100), U32(11100) }))));
            var gyroStream = Klv("STRM", '\0', 4, 0, Cat(
                Klv("TSMP", 'L', 4, 1, U32((uint)((second + 1) * GyroPerSecond))),
                Klv("SCAL", 's', 2, 1, S16((short)GyroScale)),
                Klv("GYRO", 's', 6, GyroPerSecond, gyro)));
            var gpsStream = Klv("STRM", '\0', 4, 0, Cat(
                Klv("TSMP", 'L', 4, 1, U32((uint)((second + 1) * GpsPerSecond))),
                Klv("SCAL", 'l', 4, 5, Cat(U32(10000000), U32(10000000), U32(1000), U32(1000), U32(100))),
                Klv("GPSF", 'L', 4, 1, U32((uint)gpsFix)),
                Klv("GPSU", 'U', 16, 1, Ascii(time.ToString("yyMMddHHmmss.fff", CultureInfo.InvariantCulture))),
                Klv("GPSP", 'S', 2, 1, U16(150)),
                Klv("GPS5", 'l', 20, GpsPerSecond, gps)));
            // DVNM has type 'c' with size 1, so its repeat count of 6 covers the six ASCII
            // characters.
            return Klv("DEVC", '\0', 4, 0, Cat(Klv("DVNM", 'c', 1, 6, Ascii("Camera")), gyroStream, gpsStream));
        }

        // repeat 0 for a container: computed from the payload
        private static byte[] Klv(string key, char type, int size, int repeat, byte[] payload)
        {
            // For example, a container payload of 24 bytes with size 4 gets a count of 6.
            var count = repeat == 0 ? payload.Length / size : repeat;
            // Payload is zero-padded to a multiple of 4; 6 bytes become 8. The header count still
            // reflects the unpadded data.
            var padded = new byte[(payload.Length + 3) / 4 * 4];
            payload.CopyTo(padded, 0);
            return Cat(Ascii(key), new[] { (byte)type, (byte)size }, U16(count), padded);
        }

        private static byte[] Track(uint id, int width, int height, int timeScale, long duration, string handler, byte[] mediaHeader, byte[] sampleEntry, params byte[][] tables)
        {
            // Track duration is converted to the movie's 1000 timescale. For the default video, 89
            // * 1001 * 1000 / 30000 = 2969. Width and height are 16.16 fixed point.
            var tkhd = Full("tkhd", U32(0), U32(0), U32(id), U32(0), U32((uint)(duration * 1000 / timeScale)), new byte[8], U16(0), U16(0),
                U16(0), U16(0), Matrix(), U32((uint)width << 16), U32((uint)height << 16));
            var mdhd = Full("mdhd", U32(0), U32(0), U32((uint)timeScale), U32((uint)duration), U16(0x55C4), U16(0));
            var hdlr = Full("hdlr", U32(0), Ascii(handler), new byte[13]);
            var dinf = Box("dinf", Full("dref", U32(1), Box("url ", U32(1))));
            var stbl = Box("stbl", Full("stsd", U32(1), sampleEntry), Cat(tables));
            return Box("trak", tkhd, Box("mdia", mdhd, hdlr, Box("minf", mediaHeader, dinf, stbl)));
        }

        private static byte[] Matrix() => Cat(U32(0x10000), U32(0), U32(0), U32(0), U32(0x10000), U32(0), U32(0), U32(0), U32(0x40000000));
        /// <summary>
        /// The size field counts the 8-byte header plus all parts.
        /// </summary>
        private static byte[] Box(string type, params byte[][] parts) => Cat(U32((uint)(8 + parts.Sum(p => p.Length))), Ascii(type), Cat(parts));
        private static byte[] Full(string type, params byte[][] parts) => Box(type, new byte[4], Cat(parts)); // version 0, flags 0
        private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
        private static byte[] Cat(IEnumerable<byte[]> parts) => parts.SelectMany(p => p).ToArray();
        private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
        /// <summary>
        /// Most significant byte first.
        /// </summary>
        private static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        private static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
        /// <summary>
        /// Negative values keep their two's-complement bits through the int conversion: -469 is
        /// written as 0xFE 0x2B.
        /// </summary>
        private static byte[] S16(short v) => U16(v);
    }
}
