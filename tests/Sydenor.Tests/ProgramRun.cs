/*
 * Runs the two programs the tests drive. The constructor starts the server built under
 * stubs/Server on a free loopback port with a new state folder, and waits until that port accepts
 * connections. Player then starts the Player build once per script and collects its output. All
 * folders sit under one temporary root per test process, which Dispose deletes after killing the
 * server. ProcessedProject and SignedIn talk to the server over HTTP, and ProcessedProject also
 * writes its users.json directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Sydenor.Tests.TestData;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Starts the server stand-in on a free port with a fresh state folder, and runs the Player on scripts, as the
    /// README's start command does; the Player reads the shipped sydenor.ini with the port changed.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// The repository root, found by walking up from the test binaries to the folder that holds
        /// Sydenor.sln.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Static, so every folder made by this class in one test process shares this root, and
        /// Dispose removes all of them at once.
        /// </summary>
        private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "sydenor-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The name of the folder above the test's base directory; for bin/Debug/net10.0/ that is
        /// "Debug". It picks the matching builds of Server.dll and Player.dll.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        private readonly Process server;
        /// <summary>
        /// Field initializers run before the constructor body, so the port is known before
        /// sydenor.ini is rewritten and the server started.
        /// </summary>
        private readonly int port = FreePort();
        /// <summary>
        /// The app folder whose Resources link is handed to every Player run.
        /// </summary>
        private readonly string resources = NewFolder("app");

        /// <summary>
        /// Passed to the server as --state; tests add users, tasks, inputs and outputs to it
        /// directly.
        /// </summary>
        public string StateDir { get; } = NewFolder("state");

        public string BaseUrl => "http://127.0.0.1:" + port;

        public ProgramRun()
        {
            // A link rather than a copy, so the Player reads the repository's resources in place.
            Directory.CreateSymbolicLink(Path.Combine(resources, "Resources"), Path.Combine(Root, "src", "Resources"));
            Directory.CreateDirectory(Path.Combine(resources, "StreamingAssets"));
            // Rewrites the shipped file with ":5080" replaced by the chosen port.
            File.WriteAllText(Path.Combine(resources, "StreamingAssets", "sydenor.ini"),
                File.ReadAllText(Path.Combine(Root, "src", "StreamingAssets", "sydenor.ini")).Replace(":5080", ":" + port));
            // The server must already be built for this configuration and net10.0.
            server = Start(Path.Combine(Root, "stubs", "Server", "bin", Configuration, "net10.0", "Server.dll"),
                $"--port {port} --state \"{StateDir}\"");
            // read and dropped: a full pipe would stop the server in its request log
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Polls every 100 ms for up to 30 seconds. A failed Assert here throws from the
            // constructor, so every test that uses this instance fails.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!Listening())
            {
                Assert.True(DateTime.UtcNow < until, "server stand-in did not start");
                Thread.Sleep(100);
            }
        }

        public static string NewDataDir()
        {
            // A new, empty folder on each call, so no run sees another run's local data.
            return NewFolder("data");
        }

        /// <summary>Commands that log in on the login screen.</summary>
        public static string[] Login(string email, string password) => new[]
        {
            "waitfor LoginButton", "type EmailTextField " + email, "type PasswordTextField " + password, "click LoginButton"
        };

        /// <summary>Commands that log in and open the project list's first project in the AR editor, then wait.</summary>
        public static string[] Open(string email, string password, int seconds = 1) => Login(email, password).Concat(new[]
        {
            "waitfor NameLabel", "click NameLabel", "waitfor StartField", "wait " + seconds
        }).ToArray();

        /// <summary>Runs the Player on a data folder with these commands; returns its exit code and output.</summary>
        public (int ExitCode, string Output) Player(string dataDir, params string[] commands)
        {
            // Each script gets its own folder, so concurrent or later runs do not overwrite it.
            var script = Path.Combine(NewFolder("script"), "script.txt");
            File.WriteAllLines(script, commands);
            using var player = Start(Path.Combine(Root, "stubs", "Player", "bin", Configuration, "net10.0", "Player.dll"),
                $"--data \"{dataDir}\" --resources \"{Path.Combine(resources, "Resources")}\" --script \"{script}\"");
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // Player; standard error is read and dropped.
            var output = player.StandardOutput.ReadToEndAsync();
            player.StandardError.ReadToEndAsync();
            // 180000 ms is 3 minutes; on timeout the whole process tree is killed.
            var ended = player.WaitForExit(180000);
            if (!ended)
            {
                player.Kill(true);
            }
            // The output task ends once the pipe closes; it gets 10 more seconds after the exit or
            // kill.
            Assert.True(output.Wait(10000), "the Player's output did not end");
            Assert.True(ended, "the Player did not end in 3 minutes:\n" + output.Result);
            return (player.ExitCode, output.Result);
        }

        /// <summary>
        /// A new user (admin or not) with one task whose video and GPX (written by writeGpx, else a straight track) are
        /// put into the server's input folder as uploads and processed by POST /tasks/{id}/upload-completed.
        /// </summary>
        public (string Email, string TaskId) ProcessedProject(string password, string routeName, int seconds, bool admin = false,
            Action<string, int> writeGpx = null)
        {
            // A unique address per call keeps each test's tasks apart from those of other tests.
            var email = "user-" + Guid.NewGuid().ToString("N") + "@example.com";
            var usersFile = Path.Combine(StateDir, "users.json");
            // Read, changed and written back; this must finish before SignedIn, or the token
            // request would not find the user.
            var users = JsonNode.Parse(File.ReadAllText(usersFile)).AsArray();
            users.Add(new JsonObject
            {
                ["email"] = email, ["password"] = password, ["uid"] = "uid-" + email, ["name"] = routeName, ["admin"] = admin,
                ["featureFlags"] = new JsonObject { ["sydenorUgcAccess"] = true }
            });
            File.WriteAllText(usersFile, users.ToJsonString());

            using var http = SignedIn(email, password);
            var taskId = (string)Post(http, "/tasks", new JsonObject { ["routeName"] = routeName })["taskId"];

            // The input folder is keyed by the task ID the server returned.
            var input = Path.Combine(StateDir, "input", taskId);
            Directory.CreateDirectory(input);
            GoProTestVideo.Write(Path.Combine(input, "gps_0.mp4"), seconds, bitRateMbps: 1);
            var gpx = Path.Combine(input, "gps_0.gpx");
            if (writeGpx != null)
            {
                writeGpx(gpx, seconds);
            }
            else
            {
                // The default track has GpsPerSecond points for each second, so 30 seconds give 30
                // × GpsPerSecond points.
                GoProTestVideo.WriteGpx(gpx, seconds * GoProTestVideo.GpsPerSecond);
            }
            // Sent last, after both the video and the GPX exist in the input folder.
            Post(http, $"/tasks/{taskId}/upload-completed", new JsonObject());
            return (email, taskId);
        }

        /// <summary>A client of the server stand-in with that user's access token.</summary>
        public HttpClient SignedIn(string email, string password)
        {
            // The caller owns the client; ProcessedProject disposes it with using.
            var http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
            // A password grant; the returned access_token becomes the Bearer header for every
            // later call.
            var token = Post(http, "/oauth/token",
                new JsonObject { ["grant_type"] = "password", ["username"] = email, ["password"] = password })["access_token"];
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token);
            return http;
        }

        public static JsonNode Post(HttpClient http, string path, JsonObject body)
        {
            // Blocks on .Result, so this helper is synchronous.
            using var response = http.PostAsync(path, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).Result;
            // A status outside 2xx throws here and fails the calling test.
            response.EnsureSuccessStatusCode();
            return JsonNode.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            // Kills the process tree, waits up to 10 seconds, then deletes the whole temporary
            // root, including state, data and script folders.
            server.Kill(true);
            server.WaitForExit(10000);
            server.Dispose();
            Directory.Delete(TempRoot, true);
        }

        private static Process Start(string dll, string arguments)
        {
            // Runs the DLL through the dotnet host with redirected output, which Start's callers
            // must read.
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            return Process.Start(info);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read back and released
            // before the server binds it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var free = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        private bool Listening()
        {
            try
            {
                // The connection only succeeds once the server accepts on the port; until then a
                // SocketException means false.
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string NewFolder(string name)
        {
            var dir = Path.Combine(TempRoot, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // A precondition: the test binaries must sit somewhere below the folder that holds
            // Sydenor.sln.
            while (!File.Exists(Path.Combine(dir.FullName, "Sydenor.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
