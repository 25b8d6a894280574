// Stand-in for the remote services the program calls, written from the program's calls in src/: the processing the real
// server does after POST /tasks/{id}/upload-completed, made plainly from the uploaded files. It writes what
// ARProjectController.Load downloads from the output CDN (RemoteProjectsManager.Get*FileAsync, UGCCdnUrl/<taskId>/…):
// gps/gps_merge.gps (CSV lat,lon,ele,time,dist of GpsParser, from the uploaded GPX, time in seconds from its first point),
// arData.zip (SydenorLib.AR.ARData: one entry ar_data.json, version 2, route camera_positions per video frame from the GPS
// projected to local metres at camera_height; objects: flat ground chunk segments, see GroundChunks), an empty wrongvisibilityframes, and the
// uploaded video as the route video out_video/<quality>.mp4, listed as the task's generation-2 "output".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Sydenor.Server
{
    public static class TaskProcessing
    {
        public const float CameraHeight = 1.5f;
        private const int ChunkFrames = 900;
        private const float GroundHalfWidth = 15f;
        private const double EarthRadius = 6371000;
        private static readonly int[] Qualities = { 1440, 1080, 720, 540 };

        private struct GpsPoint
        {
            public double Lat, Lon, Ele, Time, Dist;
        }

        /// <summary>Makes the outputs of the task from input/<taskId>/ (the first video and the first GPX by name).</summary>
        public static void Process(ServerState state, JsonObject task, string ugcCdnUrl)
        {
            string taskId = (string)task["taskId"];
            string input = Path.Combine(state.InputDir, taskId);
            string output = Path.Combine(state.OutputDir, taskId);
            var files = Directory.Exists(input)
                ? Directory.GetFiles(input, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList()
                : new List<string>();
            string video = files.FirstOrDefault(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                           ?? throw new InvalidDataException("No uploaded video (.mp4)");
            string gpx = files.FirstOrDefault(f => f.EndsWith(".gpx", StringComparison.OrdinalIgnoreCase))
                         ?? throw new InvalidDataException("No uploaded GPS track (.gpx)");

            var points = ReadGpx(gpx);
            var (fps, frameCount, height) = ReadVideoTrack(video);

            Directory.CreateDirectory(Path.Combine(output, "gps"));
            Directory.CreateDirectory(Path.Combine(output, "out_video"));
            File.WriteAllText(Path.Combine(output, "gps", "gps_merge.gps"), GpsCsv(points));
            File.WriteAllBytes(Path.Combine(output, "arData.zip"), ArDataZip(points, fps, frameCount, Path.Combine(output, "chunk_segments")));
            File.WriteAllText(Path.Combine(output, "wrongvisibilityframes"), string.Empty);

            int quality = Qualities.FirstOrDefault(q => q <= height, Qualities[Qualities.Length - 1]);
            string videoOut = Path.Combine(output, "out_video", quality + ".mp4");
            File.Copy(video, videoOut, true);
            task["output"] = new JsonObject
            {
                ["generation"] = 2,
                ["videos"] = new JsonArray(new JsonObject
                {
                    ["url"] = $"{ugcCdnUrl}/{taskId}/out_video/{quality}.mp4",
                    ["quality"] = quality,
                    ["sizeBytes"] = new FileInfo(videoOut).Length,
                    ["fps"] = fps.ToString("0.##", CultureInfo.InvariantCulture),
                    ["isPreview"] = false
                }),
                ["opticalFlows"] = new JsonArray()
            };
        }

        private static List<GpsPoint> ReadGpx(string path)
        {
            var points = new List<GpsPoint>();
            DateTime? first = null;
            foreach (var trkpt in XDocument.Load(path).Descendants().Where(e => e.Name.LocalName == "trkpt"))
            {
                var ele = trkpt.Elements().FirstOrDefault(e => e.Name.LocalName == "ele");
                var time = trkpt.Elements().FirstOrDefault(e => e.Name.LocalName == "time");
                var p = new GpsPoint
                {
                    Lat = double.Parse((string)trkpt.Attribute("lat"), CultureInfo.InvariantCulture),
                    Lon = double.Parse((string)trkpt.Attribute("lon"), CultureInfo.InvariantCulture),
                    Ele = ele == null ? 0 : double.Parse(ele.Value, CultureInfo.InvariantCulture)
                };
                if (time != null)
                {
                    var t = DateTime.Parse(time.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    first ??= t;
                    p.Time = (t - first.Value).TotalSeconds;
                }
                else
                {
                    p.Time = points.Count; // untimed track: one point a second
                }

                if (points.Count > 0)
                {
                    var last = points[points.Count - 1];
                    p.Dist = last.Dist + Haversine(last, p);
                }

                points.Add(p);
            }

            if (points.Count < 2)
            {
                throw new InvalidDataException("The GPX has fewer than two points");
            }

            return points;
        }

        private static double Haversine(GpsPoint a, GpsPoint b)
        {
            double dLat = (b.Lat - a.Lat) * Math.PI / 180, dLon = (b.Lon - a.Lon) * Math.PI / 180;
            double h = Math.Pow(Math.Sin(dLat / 2), 2)
                       + Math.Cos(a.Lat * Math.PI / 180) * Math.Cos(b.Lat * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadius * Math.Asin(Math.Sqrt(h));
        }

        private static string GpsCsv(List<GpsPoint> points)
        {
            var csv = new StringBuilder("lat,lon,ele,time,dist\n");
            foreach (var p in points)
            {
                csv.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0:0.0000000},{1:0.0000000},{2:0.###},{3:0.###},{4:0.###}",
                    p.Lat, p.Lon, p.Ele, p.Time, p.Dist));
            }

            return csv.ToString();
        }

        // Camera position of each video frame: the GPS at the frame's time (linear, clamped), east = x, up = y, north = z,
        // in metres from the first point, lifted by the camera height.
        private static byte[] ArDataZip(List<GpsPoint> points, double fps, int frameCount, string chunksDir)
        {
            var origin = points[0];
            double metresPerDegree = EarthRadius * Math.PI / 180;
            var positions = new JsonArray();
            int j = 0;
            for (int frame = 0; frame < frameCount; frame++)
            {
                double t = frame / fps;
                while (j < points.Count - 2 && points[j + 1].Time < t)
                {
                    j++;
                }

                var a = points[j];
                var b = points[j + 1];
                double k = b.Time > a.Time ? Math.Clamp((t - a.Time) / (b.Time - a.Time), 0, 1) : 0;
                double lat = a.Lat + (b.Lat - a.Lat) * k, lon = a.Lon + (b.Lon - a.Lon) * k, ele = a.Ele + (b.Ele - a.Ele) * k;
                positions.Add(new JsonArray(
                    (float)((lon - origin.Lon) * metresPerDegree * Math.Cos(origin.Lat * Math.PI / 180)),
                    (float)(ele - origin.Ele + CameraHeight),
                    (float)((lat - origin.Lat) * metresPerDegree)));
            }

            var arData = new JsonObject
            {
                ["version"] = 2,
                ["route"] = new JsonObject { ["camera_positions"] = positions, ["camera_height"] = CameraHeight },
                ["objects"] = GroundChunks(positions, chunksDir)
            };
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var entry = new StreamWriter(zip.CreateEntry("ar_data.json").Open(), new UTF8Encoding(false)))
            {
                entry.Write(arData.ToJsonString());
            }

            return memory.ToArray();
        }

        // The terrain the AR editor places models on (chunk segments, ARObjectData object_type_id 7): a flat ground strip
        // GroundHalfWidth to each side of the camera path at camera_height below it, one Wavefront OBJ mesh per
        // ChunkFrames frames in chunk_segments/chunk_<n>_tex (ARProjectController downloads custom_url + "_tex").
        private static JsonArray GroundChunks(JsonArray positions, string chunksDir)
        {
            var path = positions.Select(p => (X: (float)p[0], Y: (float)p[1] - CameraHeight, Z: (float)p[2])).ToList();
            var objects = new JsonArray();
            Directory.CreateDirectory(chunksDir);
            float distance = 0;
            for (int start = 0, n = 0; start < path.Count - 1; start += ChunkFrames, n++)
            {
                int end = Math.Min(start + ChunkFrames, path.Count - 1);
                var obj = new StringBuilder();
                for (int f = start; f <= end; f++)
                {
                    var (a, b) = f < path.Count - 1 ? (path[f], path[f + 1]) : (path[f - 1], path[f]);
                    float dx = b.X - a.X, dz = b.Z - a.Z, len = MathF.Max(MathF.Sqrt(dx * dx + dz * dz), 1e-6f);
                    float rx = dz / len * GroundHalfWidth, rz = -dx / len * GroundHalfWidth;
                    obj.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", path[f].X - rx, path[f].Y, path[f].Z - rz));
                    obj.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2}", path[f].X + rx, path[f].Y, path[f].Z + rz));
                }

                for (int i = 0; i < end - start; i++)
                {
                    int l = 2 * i + 1; // OBJ indices start at 1
                    obj.AppendLine($"f {l} {l + 2} {l + 1}");
                    obj.AppendLine($"f {l + 1} {l + 2} {l + 3}");
                }

                File.WriteAllText(Path.Combine(chunksDir, $"chunk_{n}_tex"), obj.ToString());
                objects.Add(new JsonObject
                {
                    ["object_type_id"] = 7, ["custom_url"] = $"chunk_{n}", ["ar_name"] = $"chunk_{n}", ["frame"] = start, ["distance"] = distance
                });
                for (int f = start; f < end; f++)
                {
                    distance += MathF.Sqrt(MathF.Pow(path[f + 1].X - path[f].X, 2) + MathF.Pow(path[f + 1].Z - path[f].Z, 2));
                }
            }

            return objects;
        }

        // Frame rate, frame count and height of the first video track (moov/trak with hdlr 'vide': mdhd timescale, stts, tkhd).
        private static (double Fps, int FrameCount, int Height) ReadVideoTrack(string path)
        {
            using var file = File.OpenRead(path);
            using var reader = new BinaryReader(file);
            var moov = Boxes(reader, 0, file.Length).FirstOrDefault(b => b.Type == "moov");
            if (moov.Type == null)
            {
                throw new InvalidDataException("The video has no moov box");
            }

            foreach (var trak in Boxes(reader, moov.Start, moov.End).Where(b => b.Type == "trak"))
            {
                var mdia = Boxes(reader, trak.Start, trak.End).FirstOrDefault(b => b.Type == "mdia");
                var tkhd = Boxes(reader, trak.Start, trak.End).FirstOrDefault(b => b.Type == "tkhd");
                if (mdia.Type == null || tkhd.Type == null)
                {
                    continue;
                }

                var children = Boxes(reader, mdia.Start, mdia.End).ToList();
                var hdlr = children.FirstOrDefault(b => b.Type == "hdlr");
                var mdhd = children.FirstOrDefault(b => b.Type == "mdhd");
                var minf = children.FirstOrDefault(b => b.Type == "minf");
                if (hdlr.Type == null || Ascii(reader, hdlr.Start + 8, 4) != "vide" || mdhd.Type == null || minf.Type == null)
                {
                    continue;
                }

                file.Position = mdhd.Start;
                int version = reader.ReadByte();
                file.Position = mdhd.Start + (version == 1 ? 20 : 12);
                uint timeScale = U32(reader);
                var stbl = Boxes(reader, minf.Start, minf.End).First(b => b.Type == "stbl");
                var stts = Boxes(reader, stbl.Start, stbl.End).First(b => b.Type == "stts");
                file.Position = stts.Start + 4;
                uint entries = U32(reader);
                long frames = 0, ticks = 0;
                for (uint i = 0; i < entries; i++)
                {
                    uint count = U32(reader), delta = U32(reader);
                    frames += count;
                    ticks += (long)count * delta;
                }

                file.Position = tkhd.End - 4;
                int height = (int)(U32(reader) >> 16);
                return (ticks > 0 ? frames * (double)timeScale / ticks : 30, (int)frames, height);
            }

            throw new InvalidDataException("The video has no video track");
        }

        private struct Box
        {
            public string Type;
            public long Start, End; // payload
        }

        private static IEnumerable<Box> Boxes(BinaryReader reader, long start, long end)
        {
            var boxes = new List<Box>();
            long position = start;
            while (position + 8 <= end)
            {
                reader.BaseStream.Position = position;
                long size = U32(reader);
                string type = Ascii(reader, position + 4, 4);
                long header = 8;
                if (size == 1)
                {
                    reader.BaseStream.Position = position + 8;
                    size = ((long)U32(reader) << 32) | U32(reader);
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - position;
                }

                if (size < header)
                {
                    break;
                }

                boxes.Add(new Box { Type = type, Start = position + header, End = Math.Min(end, position + size) });
                position += size;
            }

            return boxes;
        }

        private static uint U32(BinaryReader reader)
        {
            var b = reader.ReadBytes(4);
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        private static string Ascii(BinaryReader reader, long position, int count)
        {
            reader.BaseStream.Position = position;
            return Encoding.ASCII.GetString(reader.ReadBytes(count));
        }
    }
}
