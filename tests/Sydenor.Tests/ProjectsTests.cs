/*
 * Tests the project list as one fixed user. The constructor adds that user to the shared server's
 * users.json only when no entry has its uid yet, so the row is added once however many test
 * instances xUnit creates. Several tests first build local projects through the Player with
 * Create, then run a second script on the same data folder. Remote rows come from RemoteProject,
 * which writes a task JSON and its video into the server's state folder; each test deletes the
 * JSON in a finally block. PausedVideoDownloadResumesFromKeptParts runs the downloader in process,
 * swapping IoC.GetInstance for the test and restoring it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Http.Streams;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Logging.Metrics.Common;
using Sydenor.Tests.TestData;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Jobs J5-J9 and J11 of the project list from the Player's start, as a user of their own (so that the remote
    /// projects of other tests do not show), and the rules they rest on.
    /// </summary>
    [Collection("Program")]
    public class ProjectsTests
    {
        private const string Email = "projects@example.com";
        /// <summary>
        /// The uid also names this user's folder under tasks, where RemoteProject writes task
        /// files.
        /// </summary>
        private const string Uid = "uid-projects-0001";

        private readonly ProgramRun run;

        public ProjectsTests(ProgramRun run)
        {
            this.run = run;
            // Read, changed and written back in the state folder that every test in the collection
            // shares.
            var usersFile = Path.Combine(run.StateDir, "users.json");
            var users = JsonNode.Parse(File.ReadAllText(usersFile)).AsArray();
            // Compares uids so a second construction does not add a duplicate user.
            if (users.All(u => (string)u["uid"] != Uid))
            {
                users.Add(new JsonObject
                {
                    ["email"] = Email, ["password"] = "projects123", ["uid"] = Uid, ["name"] = "Projects User", ["admin"] = false,
                    ["featureFlags"] = new JsonObject { ["sydenorUgcAccess"] = true }
                });
                File.WriteAllText(usersFile, users.ToJsonString());
            }
        }

        [Fact]
        public void CreateProjectAfterEmptyNameErrorOpensImport()
        {
            // Clicking Create with an empty name must show the error. Typing a name and pressing
            // Return must then create the project and open Import with that name.
            var (exitCode, output) = LoggedIn(ProgramRun.NewDataDir(),
                "click NewProjectButton",
                "click CreateProjectButton",
                "waitfor ErrorLabel Project name cannot be empty.",
                "type ProjectNameTextField Beta ride",
                "key Return",
                "waitfor ProjectName Beta ride",
                "quit");

            Assert.True(exitCode == 0, output);
        }

        [Fact]
        public void ProjectNamesMustBeValidAndUnique()
        {
            var data = ProgramRun.NewDataDir();
            Create(data, "Alpha ride");

            // This run has no login commands; it starts on the same data folder that Create's run
            // signed in with.
            var (exitCode, output) = run.Player(data,
                "waitfor NewProjectButton",
                "click NewProjectButton",
                "type ProjectNameTextField a/b",
                "click CreateProjectButton",
                "waitfor ErrorLabel cannot contain",
                "type ProjectNameTextField ALPHA RIDE",
                "click CreateProjectButton",
                "waitfor ErrorLabel \"ALPHA RIDE\" already exists.",
                "quit");

            Assert.True(exitCode == 0, output);
        }

        [Fact]
        public void NameHeaderSortsBothWays()
        {
            var data = ProgramRun.NewDataDir();
            Create(data, "Alpha ride", "Beta ride");

            // Each of the two clicks on the header is followed by a dump; the first must be
            // ascending and the second descending.
            var (exitCode, output) = run.Player(data,
                "waitfor NameLabel", "click NameButton", "wait 0.3", "show", "click NameButton", "wait 0.3", "show", "quit");

            Assert.True(exitCode == 0, output);
            // One list of names per dump, in the order the rows were printed.
            var shows = output.Split("> show").Skip(1).Select(Names).ToList();
            Assert.Equal(new[] { "Alpha ride", "Beta ride" }, shows[0]);
            Assert.Equal(new[] { "Beta ride", "Alpha ride" }, shows[1]);
        }

        [Fact]
        public void ClickingLocalRowOpensImport()
        {
            var data = ProgramRun.NewDataDir();
            Create(data, "Alpha ride");

            var (exitCode, output) = run.Player(data, "waitfor NameLabel Alpha ride", "click NameLabel", "waitfor ProjectName Alpha ride", "quit");

            Assert.True(exitCode == 0, output);
        }

        [Fact]
        public void RemoveAsksFirstThenRemovesTheProject()
        {
            var data = ProgramRun.NewDataDir();
            Create(data, "Alpha ride");

            // The control button opens the confirmation, REMOVE confirms it, and Placeholder
            // appears once the list is empty.
            var (exitCode, output) = run.Player(data,
                "waitfor NameLabel Alpha ride",
                "click ControlButton",
                "waitfor TitleLabel Remove project",
                "click REMOVE",
                "waitfor Placeholder",
                "show",
                "quit");

            Assert.True(exitCode == 0, output);
            // Only the last dump is checked, because the earlier output does contain the name.
            Assert.DoesNotContain("Alpha ride", output.Substring(output.LastIndexOf("> show", StringComparison.Ordinal)));
        }

        [Fact]
        public void RemoteVideoDownloadsPausesResumesAndIsRemoved()
        {
            var taskId = Guid.NewGuid().ToString();
            // 24 seconds at 8 Mbps gives a video of about 24 MB, large enough to catch the
            // download in progress.
            var taskFile = RemoteProject(taskId, "Alpine climb", 24);
            try
            {
                var data = ProgramRun.NewDataDir();
                // The script starts the download, dumps the row mid-way, pauses and resumes, waits
                // for completion, then removes the video until the button reads "0/--".
                var (exitCode, output) = LoggedIn(data,
                    "waitfor StatusLabel Ready to open",
                    "hover TextButton",
                    "click TextButton", // Download video
                    "wait 0.5",
                    "hover VersionLabel",
                    "wait 0.6",
                    "show",
                    "hover TextButton",
                    "click TextButton", // Pause
                    "waitfor ContinueButton",
                    "wait 0.5", // Pausing until the request ends; Continue resumes a paused download
                    "click ContinueButton",
                    "waitfor VideoDefault", // shown again when the download is done
                    "hover VersionLabel",
                    "hover TextButton",
                    "waitfor TextButton Remove video",
                    "click TextButton",
                    "hover VersionLabel",
                    "waitfor TextButton 0/--",
                    "quit");

                Assert.True(exitCode == 0, output);
                // A progress label such as "3.5 MB/24.0 MB" matches; the optional word after the
                // first number lets a unit appear there.
                Assert.Matches(new Regex(@"Button #TextButton ""[\d.]+( \w+)?/[\d.]+ MB"""), output);
                // The pattern also matches any partial download files, so neither the finished
                // video nor its parts may remain anywhere under the data folder.
                Assert.Empty(Directory.GetFiles(data, "video.mp4*", SearchOption.AllDirectories));
            }
            finally
            {
                // Deleting the task file keeps this remote row out of this user's later tests; the
                // video under output stays.
                File.Delete(taskFile);
            }
        }

        [Fact]
        public void RemoteRowsOfAUserWhoIsNotAdminHaveNoFastUpdateNorRemoveButton()
        {
            var taskFile = RemoteProject(Guid.NewGuid().ToString(), "Alpine climb", 1);
            try
            {
                // This user is not an admin, so the whole output must lack both buttons on the
                // remote row.
                var (exitCode, output) = LoggedIn(ProgramRun.NewDataDir(), "waitfor StatusLabel Ready to open", "show", "quit");

                Assert.True(exitCode == 0, output);
                Assert.DoesNotContain("#FastUpdateButton", output);
                Assert.DoesNotContain("#ControlButton", output);
            }
            finally
            {
                File.Delete(taskFile);
            }
        }

        [Fact]
        public void PastedDummyProjectsAppear()
        {
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();

            // The escaped \n stays inside one script line, because WriteAllLines would split the
            // command at a real line break. The third row's first field is not a GUID.
            var (exitCode, output) = LoggedIn(ProgramRun.NewDataDir(),
                $"clipboard {first},Dummy one\\n{second},Dummy two\\nnot-a-cloud-id,Skipped",
                "key cmd+shift+V",
                "waitfor NameLabel Dummy two",
                "show",
                "quit");

            Assert.True(exitCode == 0, output);
            // Only the two rows with GUIDs appear, each with " [dummy]" appended; sorting makes
            // the check independent of row order.
            Assert.Equal(new[] { "Dummy one [dummy]", "Dummy two [dummy]" }, Names(output).OrderBy(n => n));
        }

        [Fact]
        public async Task PausedVideoDownloadResumesFromKeptParts()
        {
            var taskId = Guid.NewGuid().ToString();
            var taskFile = RemoteProject(taskId, "Ranged", 3);
            // The exact bytes the server serves, kept for the final comparison.
            var source = File.ReadAllBytes(Path.Combine(run.StateDir, "output", taskId, "out_video", "540.mp4"));
            var url = run.BaseUrl + "/ugc-cdn/" + taskId + "/out_video/540.mp4";
            var dir = Directory.CreateTempSubdirectory("sydenor-video").FullName;
            var target = Path.Combine(dir, "video.mp4");
            var metrics = new OffMetrics();
            var requests = new HttpRequestManager(new HttpClientFactory(), metrics, null);
            // IoC.GetInstance is static. Lookups for HttpRequestManager return this test's manager
            // and all others pass through, and the finally block puts the original back.
            var getInstance = IoC.GetInstance;
            IoC.GetInstance = (type, key) => type == typeof(HttpRequestManager) ? requests : getInstance(type, key);
            try
            {
                using var pause = new CancellationTokenSource();
                // Parts are 1 << 20 = 1,048,576 bytes; KeepTempFile keeps them on disk when the
                // download stops.
                var first = new DownloaderToLargeFile(url, target, metrics, partSize: 1 << 20) { KeepTempFile = true };
                var running = first.DownloadAsync(QueueId.Videos, 0, pause.Token);
                var until = DateTime.UtcNow.AddSeconds(10);
                // Waits until 1.5 MB has arrived, past the end of the first part, or until 10
                // seconds pass.
                while (first.DownloadedBytes < 1_500_000 && DateTime.UtcNow < until)
                {
                    await Task.Delay(10);
                }
                pause.Cancel();
                // Cancelling must produce a cancelled result rather than throw.
                Assert.True((await running).IsCancelled);

                var kept = Directory.GetFiles(dir, "video.mp4.part*").Sum(f => new FileInfo(f).Length);
                // The kept parts must hold at least 1.5 MB and less than the whole file, which
                // shows the download really stopped part-way.
                Assert.InRange(kept, 1_500_000, source.Length - 1);
                var second = new DownloaderToLargeFile(url, target, metrics, partSize: 1 << 20) { KeepTempFile = true };
                // The second downloader starts at the kept byte count. It must finish with the
                // exact source bytes and leave only video.mp4 in the folder.
                Assert.True((await second.DownloadAsync(QueueId.Videos, kept, CancellationToken.None)).IsSuccess);
                Assert.Equal(source, File.ReadAllBytes(target));
                Assert.Single(Directory.GetFiles(dir));

                // a copier reused after a copy whose source failed while holding its only buffer still copies the next part
                var copier = new AdvancedStreamCopier(16, 1, 1);
                var broken = new MemoryStream();
                // Reading a disposed MemoryStream throws ObjectDisposedException, which makes the
                // first copy fail.
                broken.Dispose();
                await Assert.ThrowsAsync<ObjectDisposedException>(() => copier.CopyAsync(broken, Stream.Null, _ => { }, CancellationToken.None));
                var part = new MemoryStream();
                var copy = copier.CopyAsync(new MemoryStream(new byte[100]), part, _ => { }, CancellationToken.None);
                // If the second copy hung, the 5-second delay would win and Assert.Same would fail
                // instead of the test hanging.
                Assert.Same(copy, await Task.WhenAny(copy, Task.Delay(5000)));
                await copy;
                // All 100 source bytes must reach the target stream.
                Assert.Equal(100, part.Length);
            }
            finally
            {
                IoC.GetInstance = getInstance;
                // The manager is disposed only after IoC no longer hands it out.
                requests.Dispose();
                File.Delete(taskFile);
                Directory.Delete(dir, true);
            }
        }

        private (int ExitCode, string Output) LoggedIn(string data, params string[] commands)
        {
            // Waiting for LogoutButton after the login commands makes the test's commands start
            // only once the list is shown.
            return run.Player(data, ProgramRun.Login(Email, "projects123").Append("waitfor LogoutButton").Concat(commands).ToArray());
        }

        // Creates the projects through the New project dialog, going back from the Import screen after each.
        private void Create(string data, params string[] names)
        {
            // For each name, it creates the project, waits for Import to show it, then goes back
            // to the list.
            var commands = names.SelectMany(name => new[]
            {
                "waitfor NewProjectButton", "click NewProjectButton", "type ProjectNameTextField " + name, "click CreateProjectButton",
                "waitfor ProjectName " + name, "click BackButton"
            });
            // The last wait confirms the run is back on the list before quitting.
            var (exitCode, output) = LoggedIn(data, commands.Append("waitfor LogoutButton").Append("quit").ToArray());
            Assert.True(exitCode == 0, output);
        }

        // A processed task of the test user with a route video of that many MB, as the server stand-in keeps it.
        private string RemoteProject(string taskId, string name, int megabytes)
        {
            // The same path that the task's video URL points at through /ugc-cdn.
            var video = Path.Combine(run.StateDir, "output", taskId, "out_video", "540.mp4");
            Directory.CreateDirectory(Path.GetDirectoryName(video));
            // At 8 Mbps, each second is one megabyte, so the seconds passed equal the megabytes
            // asked for.
            GoProTestVideo.Write(video, seconds: megabytes, bitRateMbps: 8);
            var task = new JsonObject
            {
                ["taskId"] = taskId, ["routeName"] = name, ["status"] = "success", ["createdAt"] = "2024-05-01T08:00:00Z",
                ["updatedAt"] = "2024-05-02T08:00:00Z", ["version"] = 1, ["remainingProcessingTime"] = 0, ["publishInfo"] = null,
                ["output"] = new JsonObject
                {
                    ["generation"] = 2, ["opticalFlows"] = new JsonArray(),
                    ["videos"] = new JsonArray(new JsonObject
                    {
                        ["url"] = $"{run.BaseUrl}/ugc-cdn/{taskId}/out_video/540.mp4", ["quality"] = 540,
                        ["sizeBytes"] = new FileInfo(video).Length, ["fps"] = "29.97", ["isPreview"] = false
                    })
                }
            };
            // Filed under this user's uid, so the row appears only for this user.
            var file = Path.Combine(run.StateDir, "tasks", Uid, taskId + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, task.ToJsonString());
            return file;
        }

        private static List<string> Names(string show)
        {
            // Captures the quoted text after each "Label #NameLabel" in one dump.
            return Regex.Matches(show, @"Label #NameLabel ""([^""]*)""").Select(m => m.Groups[1].Value).ToList();
        }

        /// <summary>
        /// Create throws, so the download test passes only if the downloader uses the scope methods
        /// alone; each of those returns an inert scope object.
        /// </summary>
        private sealed class OffMetrics : IMetricManager
        {
            public IMetricDataCollector Create(MetricType type) => throw new NotSupportedException();
            public IDurationLogScope CreateDurationMetricScope(NLog.LogEventBuilder leb, string memberName = "") => new OffDurationLogScope();
            public IHttpDurationLogScope CreateHttpDurationMetricScope(NLog.LogEventBuilder leb, string memberName = "") => new OffHttpDurationLogScope();
            public IIntervalDurationLogScope CreateIntervalDurationScope(NLog.LogEventBuilder leb, string memberName = "") => new OffIntervalDurationLogScope();
        }
    }
}
