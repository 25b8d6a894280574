using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Serialization;
using Sydenor.Tests.TestData;
using SydenorLib.AR;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Jobs J10, J23-J27 of the Summary screen on a route the server stand-in processed, and the cloud-save container.
    /// </summary>
    [Collection("Program")]
    public class SummaryTests
    {
        /// <summary>
        /// Every project this class creates uses this password, and Login signs in with it.
        /// </summary>
        private const string Password = "sum123";
        private readonly ProgramRun run;

        public SummaryTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void NameDescriptionAndThumbnailOfTheRightSizeAreSaved()
        {
            // A 10-second video is enough here; only the summary fields are edited.
            var (email, taskId) = ProcessedProject(10);
            var data = ProgramRun.NewDataDir();
            // The 600x400 image brings up the "Thumbnail missing" dialog, which is confirmed away.
            // The 1024x600 image that follows is the one expected to be saved.
            var small = Png(data, 600, 400);
            var good = Png(data, 1024, 600);
            var (exitCode, output) = run.Player(data, Summary(email).Concat(new[]
            {
                "type RouteNameField Hill climb", "type RouteDescriptionField Along the river",
                "files " + small, "click UploadImageButton", "waitfor TitleLabel Thumbnail missing", "click CONFIRM",
                "files " + good, "click UploadImageButton", "wait 1", "show", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            Assert.Contains("Label #Title \"HILL CLIMB\"", output);
            var dir = ProjectDir(data, taskId);
            // Only the first line is parsed. The JSON sits on that line, and JsonNode.Parse
            // rejects any non-whitespace text that follows it.
            var summary = JsonNode.Parse(File.ReadAllLines(Path.Combine(dir, "summary.json"))[0]);
            Assert.Equal("Hill climb", (string)summary["title"]);
            Assert.Equal("Along the river", (string)summary["description"]);
            Assert.Equal("thumbnail.png", (string)summary["image_name"]);
            Assert.Equal((1024, 600), PngSize(File.ReadAllBytes(Path.Combine(dir, "images", "thumbnail.png"))));
        }

        [Fact]
        public void ReadyRouteTriesInRidePublishesAndChangesAccess()
        {
            // A 60-second video is used here, since the segment, lighting and publish checks below
            // need a longer route.
            var (email, taskId) = ProcessedProject(60);
            var data = ProgramRun.NewDataDir();
            // The first show comes before any edits. Lane width, lighting and one segment are then
            // added. Typing nothing into the name clears it for the second show, a real name comes
            // before the third, and the fourth show follows publishing.
            var publish = run.Player(data, Summary(email).Concat(new[]
            {
                "show",
                "click LaneWidthButton", "waitfor WidthSlider", "type WidthLeftField 2", "wait 1",
                "click LightingButton", "waitfor IntensitySlider", "type IntensityField 80", "type HeightField 30", "wait 1",
                "click SegmentsButton", "waitfor plusButton", "click plusButton", "wait 1",
                "click FinalizeButton", "waitfor RouteNameField", "wait 3", "type RouteNameField", "show",
                "type RouteNameField Hill climb", "type RouteDescriptionField Along the river", "show",
                "click TryButton", "files " + Png(data, 1024, 600), "click UploadImageButton", "wait 1",
                "click SubmitButton", "click CONFIRM", "waitfor TitleLabel The route has been published.", "show", "quit"
            }).ToArray());
            Assert.True(publish.ExitCode == 0, publish.Output);

            // not ready (no lane, lighting, segment), then ready but nameless, then ready
            var shows = publish.Output.Split("> show").Skip(1).Select(s => s.Split('\n').ToList()).ToList();
            // Index 0: nothing is done yet, so both Publish and Try are disabled.
            Assert.Contains(shows[0], l => l.Contains("#SubmitButton .unity-disabled"));
            Assert.Contains(shows[0], l => l.Contains("#TryButton .unity-disabled"));
            // Index 1: every requirement is met but the route has no name. Publish stays disabled,
            // yet no requirement icon is marked wrong.
            Assert.Contains(shows[1], l => l.Contains("#SubmitButton .unity-disabled"));
            Assert.DoesNotContain(shows[1], l => l.Contains("#Icon .wrong"));
            Assert.Contains(shows[2], l => l.Contains("#SubmitButton \"Publish\""));
            Assert.Contains(shows[2], l => l.Contains("#TryButton \"Try in ride\""));
            // Index 3, after publishing: the start-finish control is locked.
            Assert.Contains(shows[3], l => l.Contains("#StartFinishButton .unity-disabled"));

            // Try in ride: the preview files beside the AR file the deep link names
            var dir = ProjectDir(data, taskId);
            // Try in ride writes preview_route_detail.json into the local project folder. Its
            // arFileUrl is a local path, checked here with File.Exists.
            var detail = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "preview_route_detail.json")));
            Assert.Equal("Hill climb", (string)detail["name"]);
            Assert.Equal("Along the river", (string)detail["description"]);
            Assert.True(File.Exists((string)detail["arProperties"]["arFileUrl"]));
            Assert.EndsWith($"/ugc-cdn/{taskId}/out_video/1440.mp4", (string)detail["videoGenerations"][0]["Videos"][0]["Url"]);
            var geometry = JsonNode.Parse(File.ReadAllText((string)detail["geometryJsonUrl"]));
            // The route length in the detail file must match the distance of the last geometry
            // point, to one decimal place.
            Assert.Equal((double)detail["distanceMeters"], (double)geometry["geometry"].AsArray().Last()["distance"], 1);

            // what the server stand-in stored: the published files and the route
            var published = Path.Combine(run.StateDir, "output", taskId, "publish");
            var arData = ARData.LoadFromFile(Path.Combine(published, "arData.zip"));
            Assert.Equal(2, arData.Version);
            Assert.Equal(1798, arData.Route.CameraPositions.Length);
            // One left-side offset and one light rotation, matching the single lane-width edit and
            // the single lighting edit made above.
            Assert.Single(arData.Route.LeftSideOffsets);
            Assert.Single(arData.Route.LightRotations);
            var summary = JsonNode.Parse(File.ReadAllText(Path.Combine(published, "summary.json")));
            Assert.Equal("Hill climb", (string)summary["title"]);
            Assert.Equal("sprint", (string)summary["segments"][0]["type"]);
            Assert.StartsWith("ID,lat,lon,ele,time,dist", File.ReadAllText(Path.Combine(published, "final.gps")));
            Assert.Equal((1024, 600), PngSize(File.ReadAllBytes(Path.Combine(published, "thumbnail.png"))));
            // Publishing alone leaves the route private; the next two runs change its access.
            Assert.Equal("private", (string)Task(taskId)["publishInfo"]["accessibility"]);

            // the next start shows the route published; access goes public, and private again after another start
            var makePublic = run.Player(data, "waitfor NameLabel", "click NameLabel", "waitfor ToolBox", "wait 3", "click FinalizeButton",
                "waitfor ValueLabel Private", "show", "click ChangeButton", "click MAKE PUBLIC", "waitfor ValueLabel Public", "quit");
            Assert.True(makePublic.ExitCode == 0, makePublic.Output);
            Assert.Contains("#SummaryScreen(Clone)-container .IsPublished", makePublic.Output);
            Assert.Equal("public", (string)Task(taskId)["publishInfo"]["accessibility"]);
            var makePrivate = run.Player(data, "waitfor NameLabel", "click NameLabel", "waitfor ToolBox", "wait 3", "click FinalizeButton",
                "waitfor ValueLabel Public", "click ChangeButton", "click MAKE PRIVATE", "waitfor ValueLabel Private", "quit");
            Assert.True(makePrivate.ExitCode == 0, makePrivate.Output);
            Assert.Equal("private", (string)Task(taskId)["publishInfo"]["accessibility"]);
        }

        [Fact]
        public void TrimmedRouteKeepsItsStartingSample()
        {
            // final.gps and the try-in-ride route are the route trimmed to start-finish; a start on a sample keeps that sample
            var trim = typeof(ARSummaryData).Assembly.GetType("Utils.GpsData.GpsUtils").GetMethod("TrimGpsData");
            var route = new GpsData(new[] { 0f, 10f, 20f, 30f }.Select(d => new GpsDataPoint { RelativeDistance = d, Altitude = 100 + d }));
            // Trims to 0-25 m. The start, 0, lands on an existing sample, so that sample is kept
            // unchanged (altitude 100). The end, 25, falls between samples, so a point is placed
            // at 25 m.
            var trimmed = (GpsData)trim.Invoke(null, new object[] { route, 0f, 25f });
            Assert.Equal(new[] { 0f, 10f, 20f, 25f }, trimmed.DataPoints().Select(p => p.RelativeDistance));
            Assert.Equal(100f, trimmed[0].Altitude);
        }

        [Fact]
        public void PublishedThumbnailCannotBeChangedByItsOwner()
        {
            var (email, taskId) = ProcessedProject(10);
            // Publishes over HTTP with the owner's signed-in client, so the project is already
            // published before the Player ever opens it.
            using (var http = run.SignedIn(email, Password))
            {
                ProgramRun.Post(http, $"/tasks/{taskId}/publish", new JsonObject());
            }
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Login(email).Concat(new[]
            {
                "waitfor NameLabel", "click NameLabel", "waitfor ToolBox", "wait 3", "click FinalizeButton", "waitfor ValueLabel Private", "show", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            // For a published project the Summary screen offers no image upload.
            Assert.DoesNotContain("#UploadImageButton", output);
        }

        [Fact]
        public void CloudSaveIsLoadedOnAnotherComputer()
        {
            var (email, taskId) = ProcessedProject(10);
            var save = run.Player(ProgramRun.NewDataDir(), Summary(email).Concat(new[]
            {
                "type RouteNameField Saved name", "click SaveButton", "waitfor LastCloudSaveTimestampLabel", "quit"
            }).ToArray());
            Assert.True(save.ExitCode == 0, save.Output);
            Assert.True(File.Exists(Path.Combine(run.StateDir, "output", taskId, "cloudsavedata")));

            // a new data folder: the project comes from the server outputs, the edit from the cloud save
            var load = run.Player(ProgramRun.NewDataDir(), Summary(email).Concat(new[]
            {
                "waitfor RouteNameField AR ride", "click LoadButton", "waitfor TitleLabel Load from cloud", "click YES",
                "waitfor RouteNameField Saved name", "quit"
            }).ToArray());
            Assert.True(load.ExitCode == 0, load.Output);
        }

        [Fact]
        public void AdminFastUpdateReloadsTheCloudSave()
        {
            var (email, _) = ProcessedProject(10, admin: true);
            // After the cloud save, a newer local name is typed. Fast update from the project list
            // should throw that local name away and bring back the cloud-saved one.
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Summary(email).Concat(new[]
            {
                "type RouteNameField Saved name", "click SaveButton", "waitfor LastCloudSaveTimestampLabel",
                "type RouteNameField Local edit", "click BackButton", "waitfor FastUpdateButton",
                "click FastUpdateButton", "waitfor TitleLabel Update project", "click CONFIRM", "wait 2",
                "click NameLabel", "waitfor StartField", "wait 3", "click FinalizeButton", "waitfor RouteNameField Saved name", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
        }

        [Fact]
        public void CloudSaveContainerRoundTrips()
        {
            // CloudSaveHelper is internal, so the test reaches it by reflection.
            var helper = typeof(ARSummaryData).Assembly.GetType("Sydenor.Backend.AR.Update.CloudSaveHelper");
            var from = ProgramRun.NewDataDir();
            // Each JSON-like file gets a trailing hash line, and the round trip must keep those
            // bytes exactly.
            File.WriteAllText(Path.Combine(from, "gps.json"), "ID,lat,lon\n1,50,14\nhash1");
            File.WriteAllText(Path.Combine(from, "scene.json"), "{\"start_frame\":8}\nhash2");
            File.WriteAllText(Path.Combine(from, "summary.json"), "{\"title\":\"T\",\"image_name\":\"thumbnail.png\"}\nhash3");
            Directory.CreateDirectory(Path.Combine(from, "images"));
            File.WriteAllBytes(Path.Combine(from, "images", "thumbnail.png"), new byte[] { 1, 2, 3 });

            var data = (byte[])helper.GetMethod("GenerateCloudSaveFileData").Invoke(null, new[] { FileList(helper, from) });
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // Layout as read back: an Int64 UTC file time, then three Int32 counts, then each
                // file as an Int32 length followed by its bytes, in the order gps, scene, summary,
                // thumbnail.
                Assert.InRange(DateTime.FromFileTimeUtc(reader.ReadInt64()), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
                Assert.Equal(new[] { 1, 1, 1 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
                foreach (var file in new[] { "gps.json", "scene.json", "summary.json", "images/thumbnail.png" })
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(from, file)), reader.ReadBytes(reader.ReadInt32()));
                }
                // The reader must end exactly at the end of the blob, so nothing else was written
                // after the four files.
                Assert.Equal(data.Length, reader.BaseStream.Position);
            }

            var to = ProgramRun.NewDataDir();
            // ApplyCloudSaveFile returns a Task. Wait(60000) is true only if it completes within a
            // minute.
            Assert.True(((Task)helper.GetMethod("ApplyCloudSaveFile").Invoke(null, new[] { FileList(helper, to), data })).Wait(60000));
            foreach (var file in new[] { "gps.json", "scene.json", "summary.json", "images/thumbnail.png" })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(from, file)), File.ReadAllBytes(Path.Combine(to, file)));
            }

            // a thumbnail named outside the images folder is left out
            File.WriteAllText(Path.Combine(from, "summary.json"), "{\"image_name\":\"../gps.json\"}\nhash4");
            data = (byte[])helper.GetMethod("GenerateCloudSaveFileData").Invoke(null, new[] { FileList(helper, from) });
            // Offset 16 is past the 8-byte timestamp and two Int32 counts, so this reads the third
            // count. It drops to 0 when the thumbnail is left out.
            Assert.Equal(0, BitConverter.ToInt32(data, 16));

            // a summary that ends with its closing brace, no text after it, still names the thumbnail
            File.WriteAllText(Path.Combine(from, "summary.json"), "{\"image_name\":\"thumbnail.png\"}");
            data = (byte[])helper.GetMethod("GenerateCloudSaveFileData").Invoke(null, new[] { FileList(helper, from) });
            Assert.Equal(1, BitConverter.ToInt32(data, 16));
        }

        /// <summary>
        /// Builds the internal CloudSaveFileList with the four paths under dir. The property names
        /// are used exactly as the type declares them.
        /// </summary>
        private static object FileList(Type helper, string dir)
        {
            var list = Activator.CreateInstance(helper.GetNestedType("CloudSaveFileList"));
            foreach (var (property, file) in new[] { ("GpsDataFilePath", "gps.json"), ("SceneDataFilePath", "scene.json"),
                         ("SummaryDataFilePath", "summary.json"), ("ThubnailDirectoryPath", "images") })
            {
                list.GetType().GetProperty(property).SetValue(list, Path.Combine(dir, file));
            }
            return list;
        }

        private static IEnumerable<string> Login(string email) => ProgramRun.Login(email, Password);

        /// <summary>
        /// Opens the first project in the list and waits for its start field to read 8. It then
        /// moves on to the Summary screen, which is titled with the project name "AR ride".
        /// </summary>
        private static IEnumerable<string> Summary(string email) => Login(email).Concat(new[]
        {
            "waitfor NameLabel", "click NameLabel", "waitfor StartField 8", "click FinalizeButton", "waitfor ProjectNameLabel AR ride", "wait 1"
        });

        /// <summary>
        /// Searches the data folder tree for a folder named after the task id that holds
        /// summary.json. Single throws if there is none, or more than one.
        /// </summary>
        private static string ProjectDir(string data, string taskId) =>
            Directory.GetDirectories(data, taskId, SearchOption.AllDirectories).Single(d => File.Exists(Path.Combine(d, "summary.json")));

        private JsonNode Task(string taskId) => JsonNode.Parse(File.ReadAllText(
            Directory.GetFiles(Path.Combine(run.StateDir, "tasks"), taskId + ".json", SearchOption.AllDirectories).Single()));

        /// <summary>
        /// Writes the smallest valid PNG of the given size, an all-black RGB image. Each scanline
        /// is one filter byte 0 ("none") followed by width*3 zero bytes, all zlib-compressed into
        /// one IDAT chunk. For 1024x600 that is 600 rows of 3073 bytes.
        /// </summary>
        private static string Png(string dir, int width, int height)
        {
            var path = Path.Combine(dir, $"{width}x{height}.png");
            var raw = new MemoryStream();
            // leaveOpen is true, so raw stays readable after the zlib stream is disposed;
            // disposing is what writes out the compressed tail.
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 3];
                for (int y = 0; y < height; y++)
                {
                    z.Write(row, 0, row.Length);
                }
            }

            var png = new MemoryStream();
            // The fixed 8-byte PNG file signature.
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
            // IHDR holds big-endian width and height, then bit depth 8, colour type 2 (RGB), and
            // compression, filter and interlace methods 0.
            Chunk(png, "IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            File.WriteAllBytes(path, png.ToArray());
            return path;
        }

        /// <summary>
        /// Writes one chunk: the length of the data alone, then the type and data, then a CRC
        /// computed over the type and data together.
        /// </summary>
        private static void Chunk(Stream png, string type, byte[] data)
        {
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian(data.Length));
            png.Write(typed);
            // CRC-32 as PNG requires: the register starts at all ones, is shifted bit by bit
            // against the reflected polynomial, and is complemented at the end.
            uint crc = 0xFFFFFFFF;
            foreach (var b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    // (0 - (crc & 1)) is all ones when the low bit is set and zero otherwise, so
                    // the polynomial is XORed in only on a 1 bit.
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
                }
            }
            png.Write(BigEndian((int)~crc));
        }

        /// <summary>
        /// Reverses the bytes BitConverter gives, producing the big-endian order that PNG integers
        /// use.
        /// </summary>
        private static byte[] BigEndian(int value) => BitConverter.GetBytes(value).Reverse().ToArray();

        /// <summary>
        /// Width and height sit at bytes 16-19 and 20-23: after the 8-byte signature, the 4-byte
        /// IHDR length and the 4-byte type.
        /// </summary>
        private static (int, int) PngSize(byte[] png) =>
            ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);

        /// <summary>
        /// Every project here is named "AR ride", which is the name the Summary steps wait for.
        /// </summary>
        private (string Email, string TaskId) ProcessedProject(int seconds, bool admin = false) => run.ProcessedProject(Password, "AR ride", seconds, admin);
    }
}
