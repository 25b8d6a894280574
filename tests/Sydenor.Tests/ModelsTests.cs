/*
 * Drives the Player through scripts on a project that ProgramRun has processed, then asserts on
 * the text dumps that each "show" command prints. Shows cuts the output into those dumps in order,
 * and Field reads a quoted number out of one. After each block of checks, the tests drop the dumps
 * already checked with Skip, so the next block starts again at index 0. Open and ProcessedProject
 * share one password, so the user written to the server can log in. Two tests call library code
 * directly: the manipulation helper, given an analytics proxy, and the exported catalogue, read
 * back from its gzip file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Model;
using Sydenor.Backend.AR.Object;
using Sydenor.Tests.TestData;
using Sydenor.UI.Analytics;
using SydenorLib.AR;
using UnityEngine;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Jobs J19 (3D models and in-ride messages), J31 (asset editor) and J32 (admin panel) on a processed project, with the
    /// asset catalogue the server stand-in serves, and the rules they rest on.
    /// </summary>
    [Collection("Program")]
    public class ModelsTests
    {
        /// <summary>
        /// Used both when ProcessedProject writes the user and when Open logs in, so the two must
        /// stay equal.
        /// </summary>
        private const string Password = "models123";
        /// <summary>
        /// Handed in by xUnit through the "Program" collection, so every test here shares one
        /// server process and its state folder.
        /// </summary>
        private readonly ProgramRun run;

        public ModelsTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void ModelIsPlacedByClickingTheVideoMovedClonedDeletedAndInRideMessageWritten()
        {
            // The script prints twelve dumps: three for the tabs (Gallery, List, Edit), two for
            // the filtered gallery, then seven following the placed model. Clicking Icon on the
            // second preview under the first filter is what puts Pine tree into the list checked
            // in the second filtered dump.
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Open(ProcessedProject(false)).Concat(new[]
            {
                "click ObjectsButton", "waitfor GalleryList", "wait 2", "show", // only the Gallery tab's contents
                "click List", "wait 1", "show", "click Edit", "wait 1", "show", "click Gallery", "wait 1",
                "click AssetFilterButton", "click FilterDropdownItem[2]", "wait 1", "show", // the tag "sign"
                "click AssetFilterButton", "click FilterDropdownItem[1]", "click ObjectPreview[2]", "click Icon[2]",
                "click AssetFilterButton", "click FilterDropdownItem[2]", "wait 1", "show", // Favorites: the pine tree
                "click AssetFilterButton", "click FilterDropdownItem[1]", "wait 1",
                "click ObjectPreview", "hover Texture 900 800", "wait 1", "click Texture 900 800", "wait 1",
                "click ObjectPreview", "click Edit", "wait 1", "show", // placing ends: the placed model is selected
                "key Keypad8", "key alt+Keypad6", "wait 1", "show",
                "click CloneButton", "wait 1", "show",
                "click DeleteButton", "click List", "wait 1", "show", "click Undo", "wait 1", "show",
                "click Gallery", "type SearchField message", "wait 1",
                "click ObjectPreview", "hover Texture 900 800", "wait 1", "click Texture 900 800", "wait 1",
                "click ObjectPreview", "wait 1", // an in-ride message: Edit comes up by itself
                "type InRideMessage Keep left", "wait 1", "show",
                "type InRideMessage " + new string('x', 301), "wait 1", "show", "quit"
            }).ToArray());

            // Passing the output as the message puts the Player's whole log into the failure
            // report.
            Assert.True(exitCode == 0, output);
            var shows = Shows(output);
            string[] tabs = { "#GalleryTab", "#ListTab", "#EditTab" };
            // tabs.Where(shows[i].Contains) keeps only the markers present in a dump. For i = 1
            // the result must be exactly "#ListTab", so each tab dump holds its own marker and
            // neither of the other two.
            for (var i = 0; i < 3; i++)
                Assert.Equal(new[] { tabs[i] }, tabs.Where(shows[i].Contains));
            // Drops the three tab dumps; index 0 is now the "sign" filter and index 1 is
            // Favorites.
            shows = shows.Skip(3).ToArray();
            Assert.Contains("#AssetFilterButton \"sign\"", shows[0]);
            Assert.Contains("Label #Label \"Arrow sign\"", shows[0]);
            Assert.DoesNotContain("Label #Label \"Pine tree\"", shows[0]);
            Assert.Contains("Label #Label \"Pine tree\"", shows[1]);
            Assert.DoesNotContain("Label #Label \"Arrow sign\"", shows[1]);
            // Drops the two filter dumps; indexes 0 to 6 now follow the script from the placed
            // model to the over-long message.
            shows = shows.Skip(2).ToArray();
            Assert.Contains("Label #Name \"Arrow sign\"", shows[0]);
            var placed = Field(shows[0], "DistanceField");
            Assert.InRange(placed, -8, 100); // on the route ahead of the camera (distances from the start at 8 m)
            // Precision 2 compares to two decimals; for example, 12.34 after placing must read
            // 12.44 after the keys. This also means alt+Keypad6 must leave the distance unchanged.
            Assert.Equal(placed + 0.1f, Field(shows[1], "DistanceField"), 2); // Keypad8 moves 10 cm forward
            Assert.Contains("Label #Name \"Arrow sign (clone)\"", shows[2]);
            Assert.DoesNotContain("(clone)", shows[3]);
            Assert.Contains("Label #Name \"Arrow sign (clone)\"", shows[4]); // undo brings the deleted clone back
            Assert.DoesNotContain("#GalleryTab", shows[5]);
            Assert.Contains("#InRideMessage \"Keep left\"", shows[5]);
            // "Keep left" is 9 characters against a limit of 300; the next dump follows typing 301
            // characters, one past that limit.
            Assert.Contains("#CharLimit \"9/300\"", shows[5]);
            Assert.Contains(".limitReached", shows[6]);
        }

        [Fact]
        public void AdminEditsDuplicatesAndExportsAnAsset()
        {
            // Kept in a variable because the exported catalogue is searched for under this folder
            // after the run.
            var data = ProgramRun.NewDataDir();
            // The script filters by the third tag, adds a new asset, and gives it a name, an X
            // scale of 2 and the URL of an asset that already exists. It then duplicates the asset
            // and exports the catalogue.
            var (exitCode, output) = run.Player(data, Open(ProcessedProject(true)).Concat(new[]
            {
                "key cmd+shift+E", "waitfor ModelEditorContainer", "wait 2",
                "click AssetFilterButton", "click FilterDropdownItem[3]", "wait 1", "show", // the tag "deco"
                "click AssetFilterButton", "click FilterDropdownItem[1]", "wait 1",
                "click ObjectPreview", "wait 1", // the gallery's add button: a new asset
                "type AssetName Arrow sign big", "key Return", "type scaleX 2", "key Return",
                "type AssetUrl ar/models/sign_arrow", "key Return", "wait 1", "show",
                "click DuplicateButton", "wait 1", "click ExportAssetData", "wait 1", "show", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            var shows = Shows(output);
            Assert.Contains("Label #Label \"Pine tree\"", shows[0]);
            Assert.DoesNotContain("Label #Label \"Arrow sign\"", shows[0]);
            shows = shows.Skip(1).ToArray();
            // the URL of an existing asset is flagged
            Assert.Contains("#AssetUrl .textFieldErrorDuplicity \"ar/models/sign_arrow\"", shows[0]);
            // The duplicate takes the original name with " 01" appended.
            Assert.Contains("#AssetName \"Arrow sign big 01\"", shows[1]);
            // Single fails if the export wrote no file of that name anywhere under the data
            // folder, or wrote more than one.
            var exported = ReadCatalogue(Directory.GetFiles(data, "ugc_models_prod", SearchOption.AllDirectories).Single());
            var copy = exported.Single(a => a.Name == "Arrow sign big 01");
            // The scale typed into scaleX before duplicating is carried over into the copy.
            Assert.Equal(2f, copy.Scale.x);
            Assert.Equal("ar/models/sign_arrow", copy.AssetUrl);
            // The export holds the original new asset as well as the copy, and the assets that
            // were already in the catalogue.
            Assert.Contains(exported, a => a.Name == "Arrow sign big");
            Assert.Contains(exported, a => a.Name == "Pine tree");
        }

        [Fact]
        public void AdminPanelShowsTheCloudIdAndExtractsGpxFromAVideo()
        {
            // The extracted GPX is expected beside the video as ride.gpx, so the video gets a
            // folder of its own.
            var folder = Path.Combine(Path.GetTempPath(), "sydenor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var video = Path.Combine(folder, "ride.mp4");
            GoProTestVideo.Write(video, 3, bitRateMbps: 1);
            var project = ProcessedProject(true);
            // The "files" command gives the video's path before ExtractGpxButton is clicked, so
            // the extraction works on that one file.
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Open(project).Concat(new[]
            {
                "key cmd+shift+A", "waitfor CopyCloudId", "click CopyCloudId",
                "files " + video, "click ExtractGpxButton", "wait 1", "show", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            // The field must show the task ID that ProcessedProject got back from POST /tasks.
            Assert.Contains($"#CloudIdField \"{project.TaskId}\"", output);
            Assert.Contains("#TextLabel \"Exported: 1, failed: 0\"", output);
            Assert.Contains("<trkpt", File.ReadAllText(Path.Combine(folder, "ride.gpx")));
        }

        [Fact]
        public void FreeRotationAndScaleFollowTheDragAndRecordAStep()
        {
            // Built directly, without the Player; NoAnalytics answers every analytics call at
            // once, so nothing waits on events.
            var helper = new ARModelManipulationHelper(NoAnalytics.Create());
            var model = new ARModelEditor(new ARAssetData { Name = "Sign", Tags = new() }, "sign") { Scale = Vector3.one };
            // One horizontal delta of 0.125, and no vertical delta, is reused for both the
            // rotation and the scale step.
            var context = new ARModelManipulationHelper.Context { RelativeDelta = new Vector2(0.125f, 0) };

            Assert.NotNull(helper.SingleModelFreeRotateY(model, context)); // 1/8 of the width = -90 deg about the up axis
            // eulerAngles reports an angle of -90 degrees as 270.
            Assert.Equal(270f, model.RotationOffset.eulerAngles.y, 1);
            Assert.NotNull(helper.SingleModelFreeScale(model, context));
            // Starting from a scale of 1, the same 0.125 delta gives 1.125.
            Assert.Equal(1.125f, model.Scale.x, 3);

            // no drag, no step
            Assert.Null(helper.SingleModelFreeRotateY(model, new ARModelManipulationHelper.Context()));
        }

        // gzip JSON, read as ARDao.LoadAssetsList reads it
        private static System.Collections.Generic.List<ARAssetData> ReadCatalogue(string path)
        {
            // Disposing the GZipStream also closes the file stream it wraps, because leaveOpen is
            // not set.
            using var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            using var reader = new StreamReader(gzip);
            return Sydenor.SydenorLib.ThirdParty.SystemTextJson.JsonUtils.ToObject<System.Collections.Generic.List<ARAssetData>>(reader.ReadToEnd());
        }

        // IUiAnalyticsManager whose every event is sent at once.
        public class NoAnalytics : DispatchProxy
        {
            /// <summary>
            /// DispatchProxy builds a type that implements the interface and routes every call to
            /// Invoke.
            /// </summary>
            public static IUiAnalyticsManager Create() => Create<IUiAnalyticsManager, NoAnalytics>();

            /// <summary>
            /// Only members whose return type is exactly Task get a completed task; every other
            /// member, Task&lt;T&gt; included, gets null.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args) =>
                targetMethod.ReturnType == typeof(Task) ? Task.CompletedTask : null;
        }

        /// <summary>
        /// Splits the output at each echoed "&gt; show", drops the text before the first one, and
        /// cuts each piece at the next echoed command. For example, "&gt; show\nA\n&gt; wait 1"
        /// gives "\nA".
        /// </summary>
        private static string[] Shows(string output) =>
            output.Split("> show").Skip(1).Select(s => s.Split("\n> ")[0]).ToArray();

        private static float Field(string show, string name)
        {
            // First throws if no line of the dump holds "#name", so a missing field fails the
            // test.
            var line = show.Split('\n').First(l => l.Contains("#" + name));
            // Takes the first quoted value, so a line such as FloatField #DistanceField "12.34"
            // gives 12.34. InvariantCulture makes the dot parse on any machine locale.
            return float.Parse(line.Split('"')[1], System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Waits 2 seconds after the project opens, rather than Open's default of 1.
        /// </summary>
        private static string[] Open((string Email, string TaskId) project) => ProgramRun.Open(project.Email, Password, 2);

        /// <summary>
        /// Each call makes a new user and a new task with a 30-second video.
        /// </summary>
        private (string Email, string TaskId) ProcessedProject(bool admin) => run.ProcessedProject(Password, "Models ride", 30, admin);
    }
}
