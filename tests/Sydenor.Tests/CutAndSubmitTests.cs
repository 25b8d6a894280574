/*
 * Drives the Player through the cutting, cropping, validation and submit screens on a project
 * written straight to disk, then checks the cut and validation model classes on their own.
 * ImportedProject makes a fresh data folder with one GoPro test video, its GPS and gyro files and
 * a prj.json. After logging in, each Player script replays OpenCutting, so it starts on the
 * cutting screen with the playhead at ten seconds. The tests read the Player's printed output for
 * the UI tree dumped by each show command, and read the videocut file or the task and input
 * folders it writes. The last two tests build VideoCutData and ProjectValidationReport directly,
 * with NoAnalytics answering the analytics calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.DataImport;
using Sydenor.Backend.Project.Model;
using Sydenor.Backend.Project.VideoEditing;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using Sydenor.Tests.TestData;
using Sydenor.UI.Analytics;
using SydenorLib.Utils;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Jobs J13-J15 (cut, crop, validate and submit) from the Player's start on an imported project, then the cut and
    /// validation rules they rest on. The project is stored as the Import screen stores it (prj.json with its hash
    /// line, GPX and gyro CSV from the video's telemetry). Its 30 s video has 899 frames over the 1920 px timeline.
    /// </summary>
    [Collection("Program")]
    public class CutAndSubmitTests
    {
        /// <summary>
        /// The tests pair UserUid with the user login and AdminUid with the admin login; the uid
        /// names the users folder that ImportedProject writes the project into and that ProjectFile
        /// reads the videocut from.
        /// </summary>
        private const string UserUid = "uid-user-0001", AdminUid = "uid-admin-0001";

        /// <summary>
        /// Script steps run right after login: open the project named Ride from the list, continue
        /// to the cutting screen, wait until the current-time label reads 00:00:10.01, then pause
        /// one more second before the test's own clicks.
        /// </summary>
        private static readonly string[] OpenCutting =
        {
            "waitfor NameLabel Ride", "click NameLabel", "waitfor ContinueButton", "click ContinueButton",
            "waitfor CurrentTimeLabel 00:00:10.01", "wait 1"
        };

        /// <summary>
        /// Shared fixture of the Program collection; it runs the Player with a script and exposes
        /// StateDir, where the submit test finds the uploaded task and its input files.
        /// </summary>
        private readonly ProgramRun run;

        public CutAndSubmitTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void StartFinishAndCutAreSetUndoneAndRedone()
        {
            var data = ImportedProject(UserUid);
            // With 899 frames over 1920 px, a ruler click at x lands near frame x / 1920 × 899:
            // 700 gives about 328, 800 gives 375, 850 gives 398 and 1200 gives 562, which the
            // pattern below accepts. Undo reverts the CutOut step, show captures the buttons, and
            // Redo replays the step before Finish.
            var (exitCode, output) = run.Player(data, Login("user", OpenCutting.Concat(new[]
            {
                "click TimelineRuler 700 5", "click Start",
                "click TimelineRuler 800 5", "click CutIn", "click TimelineRuler 850 5", "click CutOut",
                "click Undo", "wait 0.5", "show", "click Redo",
                "click TimelineRuler 1200 5", "click Finish", "wait 1.5", "quit"
            })));

            Assert.True(exitCode == 0, output);
            Assert.Contains("Button #Redo \"Redo\"", output); // enabled after the undo
            var cut = File.ReadAllText(ProjectFile(data, UserUid, "videocut"));
            // The start, end and single cut-out area must appear in this order in the saved JSON.
            // An area ending at 39x shows that Redo brought back the cut-out end at 850 px,
            // instead of the longer area that the undo left.
            Assert.Matches("\"startFrame\":32\\d,\"endFrame\":5[56]\\d,\"cutoutAreas\":\\[\\{\"startFrame\":37\\d,\"endFrame\":39\\d\\}\\]", cut);
        }

        [Fact]
        public void AdminCropsTheVideoFromTheAdminPanel()
        {
            var data = ImportedProject(AdminUid);
            // cmd+shift+A opens the admin panel. The script clicks the element named Empty before
            // ApplyCrop, and the first show must list Empty with the outline-decent class.
            // Continuing to the Video resolution check then shows the size the crop leaves.
            var (exitCode, output) = run.Player(data, Login("admin", OpenCutting.Concat(new[]
            {
                "key cmd+shift+A", "click VideoCropButton", "waitfor ApplyCrop", "click Empty", "click ApplyCrop", "wait 1.5", "show",
                "click ContinueButton", "waitfor Title Video resolution", "wait 1", "show", "quit"
            })));

            Assert.True(exitCode == 0, output);
            Assert.Contains("VisualElement #Empty .outline-decent", output);
            Assert.Contains("\"2163 x 1216\"", output);
            // The saved cut holds the same 2163 x 1216 rectangle, at offset 270, 152, that the
            // resolution label showed.
            Assert.Contains("\"crop\":{\"x\":270,\"y\":152,\"width\":2163,\"height\":1216}", File.ReadAllText(ProjectFile(data, AdminUid, "videocut")));
        }

        [Fact]
        public void SubmitUploadsAndProjectsShowTheUploadThenTheRemoteProject()
        {
            var data = ImportedProject(UserUid);
            // Sets the same start, cut-in and cut-out as the undo test, then moves on through
            // Position continuity to Submit. It waits for the status label to pass Uploading and
            // reach Ready to open.
            var (exitCode, output) = run.Player(data, Login("user", OpenCutting.Concat(new[]
            {
                "click TimelineRuler 700 5", "click Start", "click TimelineRuler 800 5", "click CutIn",
                "click TimelineRuler 850 5", "click CutOut", "wait 1.5", "click ContinueButton", "waitfor Title Position continuity",
                "wait 1", "show", "click SubmitButton", "waitfor StatusLabel Uploading", "waitfor StatusLabel Ready to open", "quit"
            })));

            Assert.True(exitCode == 0, output);
            // A 0.0 m largest gap under the 30 m limit is shown in the subtle style; the failing
            // test expects the same label in the negative style.
            Assert.Contains("Label #Text .subtle \"Largest gap 0.0 m (limit 30 m)\"", output);
            Assert.Contains("VisualElement .star-full", output);
            // Each task the upload creates is a file under tasks/<uid> in the state folder. Single
            // picks the one whose routeName is the project's name and fails if none or several
            // match.
            var task = Directory.GetFiles(Path.Combine(run.StateDir, "tasks", UserUid)).Select(File.ReadAllText)
                .Single(t => t.Contains("\"routeName\": \"Ride\""));
            Assert.Contains("\"cutCount\": 1", task);
            // Splitting the task JSON on quote marks makes piece 3 the value of its first string
            // property, which the test uses as the task id naming the input folder.
            var taskId = task.Split('"')[3];
            Assert.Equal(3, Directory.GetFiles(Path.Combine(run.StateDir, "input", taskId)).Length); // video, GPX, cut
        }

        [Fact]
        public void ProjectFailingValidationShowsWhySubmitStaysDisabled()
        {
            var data = ImportedProject(UserUid);
            var (exitCode, output) = run.Player(data, Login("user", OpenCutting.Concat(new[]
            {
                // a 4.7 s cut: the rider moves 11 m/s, so the GPS jumps 52 m across it
                "click TimelineRuler 800 5", "click CutIn", "click TimelineRuler 1100 5", "click CutOut", "wait 1.5",
                "click ContinueButton", "waitfor Title Position continuity", "wait 1", "show", "quit"
            })));

            Assert.True(exitCode == 0, output);
            // The pattern accepts any gap from 50.0 to 59.9 m, well over the limit, shown in the
            // negative style.
            Assert.Matches("Label #Text .negative \"Largest gap 5\\d\\.\\d m \\(limit 30 m\\)\"", output);
            // The search starts at the first #ScreenContent, so the dump must contain it, or
            // IndexOf gives -1 and Substring throws; the disabled Submit button must appear after
            // that point.
            Assert.Contains("Button #SubmitButton .unity-disabled \"Submit\"", output.Substring(output.IndexOf("#ScreenContent", StringComparison.Ordinal)));
        }

        [Fact]
        public void CutRules()
        {
            // VideoCutData takes an IUiAnalyticsManager; DispatchProxy.Create builds one whose
            // every call goes to NoAnalytics.Invoke.
            var cut = new VideoCutData(DispatchProxy.Create<IUiAnalyticsManager, NoAnalytics>());
            // The range is frames 0 to 1000, yet the cut-in at 400 below opens an area ending at
            // 999, one below the range end.
            cut.ClearAndInitialize(0, 1000);

            Assert.False(cut.CanCutIn(0)); // the range ends are never cut
            Assert.True(cut.AddCutIn(400)); // reaches to the range end, selected until the next change
            Assert.Equal((400, 999), (cut.Selected.StartFrame, cut.Selected.EndFrame));
            Assert.True(cut.AddCutOut(500)); // moves the selected area's end, then deselects it
            Assert.Null(cut.Selected);
            Assert.False(cut.IsFrameEnabled(450));
            Assert.False(cut.CanSetStart(450)); // start and end cannot move over an area
            Assert.False(cut.CanSetEnd(300));
            Assert.True(cut.SetEnd(900));
            // Duration is end minus start minus the cut-out area: 900 − 0 − (500 − 400) = 800.
            Assert.Equal(800, cut.GetTotalFrameDuration());

            // Each Undo reverts one change, newest first: the first brings the end back from 900
            // to 1000, and the second returns the area's end from 500 to 999, as AddCutIn left it.
            Assert.True(cut.Undo());
            Assert.Equal(1000, cut.EndFrame);
            Assert.True(cut.Undo());
            Assert.Equal(999, cut.CutoutAreas.Single().EndFrame);
            // The two Redo calls replay both changes in order, after which nothing is left to
            // redo.
            Assert.True(cut.Redo());
            Assert.True(cut.Redo());
            Assert.False(cut.CanRedo());

            cut.CropData = new UnityEngine.RectInt { x = 10, y = 20, width = 300, height = 200 };
            // Serialize and Deserialize carry the redone state across: end 900, the single area
            // 400–500 and the crop rectangle; null is passed as Deserialize's second argument.
            var loaded = VideoCutData.Deserialize(cut.Serialize(), null);
            Assert.Equal((0, 900, 400, 500), (loaded.StartFrame, loaded.EndFrame, loaded.CutoutAreas[0].StartFrame, loaded.CutoutAreas[0].EndFrame));
            Assert.Equal(cut.CropData, loaded.CropData);
            Assert.False(loaded.CanUndo()); // the history is not saved
        }

        [Fact]
        public void ValidationRules()
        {
            var report = new ProjectValidationReport();
            Assert.False(report.IsValid()); // nothing measured yet: zero duration and no GPS points

            // The frame rate and the valid point count are set here too, so the duration is the
            // only check left failing IsValid, while IsValidPowerUsers accepts it.
            report.DurationCheck.UpdateValue(TimeSpan.FromMinutes(95));
            report.DurationCheckNoLimit.UpdateValue(TimeSpan.FromMinutes(95));
            report.FpsCheck.UpdateValue(29.97);
            report.ValidPointCountCheck.UpdateValue((100, 1));
            Assert.False(report.IsValid()); // over 90 minutes: only power users may submit it
            Assert.True(report.IsValidPowerUsers());

            // Back under the cap. The score 2.4 is ignored until HaveStabilityData is set, then
            // fails, and 2.5 passes, so the threshold lies above 2.4 and at or below 2.5.
            report.DurationCheck.UpdateValue(TimeSpan.FromMinutes(30));
            report.StabilityScore.UpdateValue(2.4);
            Assert.True(report.IsValid()); // the stability counts only when the videos have gyro data
            report.HaveStabilityData = true;
            Assert.False(report.IsValid());
            report.StabilityScore.UpdateValue(2.5);
            Assert.True(report.IsValid());

            // UpdateValue returns whether the new value passes: an 11 s duration difference fails,
            // so the test sets 10 s. A 30.1 m gap between points fails and also makes
            // IsValidPowerUsers false.
            Assert.False(report.DurationDifferenceCheck.UpdateValue(TimeSpan.FromSeconds(11)));
            report.DurationDifferenceCheck.UpdateValue(TimeSpan.FromSeconds(10));
            Assert.False(report.MaximumDistanceBetweenPointsCheck.UpdateValue(30.1));
            Assert.False(report.IsValidPowerUsers());
            report.MaximumDistanceBetweenPointsCheck.UpdateValue(30);
            report.ProjectFilesCheck.Value.Add(("a.mp4", true, false)); // a file that did not load
            // With a file entry like this one in ProjectFilesCheck, IsProjectValidable and
            // IsValidPowerUsers both fail, even after the gap is set back to 30 m.
            Assert.False(report.IsProjectValidable());
            Assert.False(report.IsValidPowerUsers());
        }

        private static string[] Login(string who, System.Collections.Generic.IEnumerable<string> then)
        {
            return ProgramRun.Login($"{who}@example.com", $"{who}123").Concat(then).ToArray();
        }

        /// <summary>
        /// Path of a file in local project 1 of the given user, under
        /// data/users/&lt;uid&gt;/projects/local/1; name may include a subfolder such as gps or
        /// gyro.
        /// </summary>
        private static string ProjectFile(string data, string uid, string name)
        {
            return Path.Combine(data, "data", "users", uid, "projects", "local", "1", name);
        }

        /// <summary>A data folder holding project 1 "Ride" of the user with one imported 30 s GoPro video.</summary>
        private static string ImportedProject(string uid)
        {
            // Each call makes a new data folder, so no two tests share project files.
            var data = ProgramRun.NewDataDir();
            var video = Path.Combine(data, "GX010001.MP4");
            // At 30000/1001 fps, 30 s of video is 899.1 frames, giving the 899 frames the timeline
            // spreads over.
            GoProTestVideo.Write(video, 30, bitRateMbps: 21);
            var gpsName = ProjectsManager.GetGpsFileNameFromVideoPath(video);
            var gyroName = ProjectsManager.GetGyroFileNameFromVideoPath(video);
            var gpsPath = ProjectFile(data, uid, Path.Combine("gps", gpsName));
            var gyroPath = ProjectFile(data, uid, Path.Combine("gyro", gyroName));
            // The gps and gyro folders are created first so the import can write the GPX track and
            // gyro CSV into them.
            Directory.CreateDirectory(Path.GetDirectoryName(gpsPath));
            Directory.CreateDirectory(Path.GetDirectoryName(gyroPath));
            // Its loader supplies the duration and frame count stored in the project below.
            var loader = VideoImport.ImportVideoWithGpsAndImu(video, gpsPath, null, gyroPath, true);
            var gps = new LocalProjectGpsFileData();
            // The GPX is read back so its first point's time becomes VideoStartTime; with no
            // points, DateTimeOffset.MinValue is used.
            gps.LoadGpsFileData(gpsPath);

            // Project 1, named Ride, is the entry OpenCutting clicks in the project list.
            var project = new LocalProjectData { Id = 1, Name = "Ride", CreatedAt = DateTimeOffset.Now, UpdatedAt = DateTimeOffset.Now, CutFileUploadStatus = new ProjectFileUploadStatus() };
            project.VideoFiles.Add(new LocalProjectVideoData
            {
                VideoFilePath = video, GpsFileName = gpsName, GyroFileName = gyroName, VideoFileHash = ProjectsManager.GetVideoFileHash(video),
                VideoDuration = loader.VideoDuration.TotalSeconds, VideoFrameCount = loader.VideoFrameCount, VideoStartTime = gps.FirstPoint?.Time ?? DateTimeOffset.MinValue
            });
            // as StorageManager saves it: the JSON, a line break and its hash
            var json = JsonUtils.ToJSON(project);
            File.WriteAllText(ProjectFile(data, uid, "prj.json"), json + Environment.NewLine + SimpleHasher.HashUtf8(json));
            return data;
        }

        /// <summary>
        /// Answers every call on the proxied interface with an already completed Task and records
        /// nothing.
        /// </summary>
        public class NoAnalytics : DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                return Task.CompletedTask;
            }
        }
    }
}
