/*
 * Tests video import both through the Player's new-project flow and by calling VideoImport and
 * LocalProjectGpsFileData directly. Each test instance gets its own temporary media folder,
 * created with the field and deleted in Dispose, where GoProTestVideo writes the videos and GPX
 * files it needs. The Player test splits its output at each show and then inspects the saved
 * project folder. The direct tests check frame count and duration, the GPS points and gyro rows
 * the import writes, the refusal of unusable videos, and GPX reading with and without comments.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Sydenor.Backend.Project.DataImport;
using Sydenor.Backend.Project.Model;
using Sydenor.Tests.TestData;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>Job J12 (import video and GPS files) from the Player's start, and the import rules it rests on.</summary>
    [Collection("Program")]
    public class ImportTests : IDisposable
    {
        private readonly ProgramRun run;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly string media = Directory.CreateTempSubdirectory("sydenor-import").FullName;

        public ImportTests(ProgramRun run)
        {
            this.run = run;
        }

        public void Dispose()
        {
            Directory.Delete(media, true);
        }

        [Fact]
        public void ImportTwoVideosRefuseOneWithoutTelemetryRemoveOneAndContinue()
        {
            string first = Video("GX010001.MP4", 12), second = Video("GX020001.MP4", 15), bare = Video("NOGPS.MP4", 5, withGps: false);
            var data = ProgramRun.NewDataDir();

            // The two telemetry videos are imported together. The bare one is refused with a
            // dialog, then the first video is removed and the project continues to cutting.
            var (exitCode, output) = run.Player(data,
                "waitfor LoginButton",
                "type EmailTextField user@example.com",
                "type PasswordTextField user123",
                "click LoginButton",
                "waitfor NewProjectButton",
                "click NewProjectButton",
                "waitfor ProjectNameTextField",
                "type ProjectNameTextField Ride one",
                "click CreateProjectButton",
                "waitfor InitialBox",
                $"files {first} {second}",
                "click Button",
                "waitfor ContinueButton",
                "show",
                $"files {bare}",
                "click AddFileButton",
                "waitfor TitleLabel Import failed",
                "show",
                "click OK",
                "click RemoveButton",
                "waitfor TitleLabel Remove file",
                "click REMOVE",
                "wait 0.5",
                "show",
                "click ContinueButton",
                "wait 1",
                "show",
                "quit");

            Assert.True(exitCode == 0, output);
            // Piece 0 holds what came before the first show; pieces 1 to 4 hold the dumps after
            // the import, the refusal, the removal and Continue.
            var shows = output.Split("> show");
            // 12 s at 30000/1001 fps makes 359 frames, about 11.98 s, shown as whole seconds,
            // 00:00:11; 15 s makes 449 frames, about 14.98 s, shown as 00:00:14.
            Assert.Matches("TemplateContainer .gpsExists .highResExists\\s+Label #Name \"GX010001.MP4\"\\s+Label #Duration \"00:00:11\"", shows[1]);
            Assert.Matches("TemplateContainer .gpsExists .highResExists\\s+Label #Name \"GX020001.MP4\"\\s+Label #Duration \"00:00:14\"", shows[1]);
            Assert.Contains("No GPS metadata stream found in " + bare, shows[2]);
            Assert.DoesNotContain("GX010001.MP4", shows[3]);
            Assert.Contains("GX020001.MP4", shows[3]);
            Assert.Contains("#CuttingScreen", shows[4]);

            // After the removal, only GX020001's GPX and gyro CSV remain, and the saved frame
            // count is its 449.
            var project = Directory.GetFiles(data, "prj.json", SearchOption.AllDirectories).Single();
            var folder = Path.GetDirectoryName(project);
            Assert.Equal(new[] { "GX020001" }, Directory.GetFiles(Path.Combine(folder, "gps"), "*.gpx").Select(Stem));
            Assert.Equal(new[] { "GX020001" }, Directory.GetFiles(Path.Combine(folder, "gyro"), "*.csv").Select(Stem));
            Assert.Contains("\"videoFrameCount\":449", File.ReadAllText(project));
        }

        [Fact]
        public void GoProVideoGivesScaledGpsAndGyroOnTheVideoTime()
        {
            var video = Video("GX010001.MP4", 3);
            string gpx = Path.Combine(media, "out.gpx"), gyro = Path.Combine(media, "out.csv");

            var loader = VideoImport.ImportVideoWithGpsAndImu(video, gpx, null, gyro, true);

            Assert.Equal(89, loader.VideoFrameCount); // 3 s at 30000/1001 fps
            // Duration comes from the frame count: 89 × 1001 / 30000 ≈ 2.970 s, not the 3 s that
            // was written.
            Assert.Equal(89 * 1001 / 30000.0, loader.VideoDuration.TotalSeconds, 3);

            var track = new LocalProjectGpsFileData();
            // Loaded with the second argument true, which GpxTrackIsReadWithItsCommentsOrDefaults
            // shows refusing a GPX file without comments.
            track.LoadGpsFileData(gpx, true);
            Assert.Equal(3 * GoProTestVideo.GpsPerSecond, track.Points.Count);
            // Each point steps latitude by 1e-5 and time by 0.1 s from the video's start, keeping
            // longitude, elevation, precision 150 and fix 3.
            for (int i = 0; i < track.Points.Count; i++)
            {
                var point = track.Points[i];
                Assert.Equal(GoProTestVideo.Lat0 + i * 1e-5, point.Latitude, 7);
                Assert.Equal(GoProTestVideo.Lon0, point.Longitude, 7);
                Assert.Equal(250, point.Elevation, 3);
                Assert.Equal(GoProTestVideo.DefaultStart.AddSeconds(i * 0.1), point.Time.ToUniversalTime());
                Assert.Equal((150, 3), (point.Precision, point.Fix));
            }

            // Skips the CSV header and parses every field with the invariant culture; column 0 is
            // the sample time.
            var rows = File.ReadAllLines(gyro).Skip(1).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            Assert.Equal(3 * GoProTestVideo.GyroPerSecond, rows.Count);
            Assert.All(rows.Zip(rows.Skip(1)), r => Assert.Equal(5, r.Second[0] - r.First[0], 3)); // 200 Hz
            // Row 7's remaining columns are raw test values divided by GyroScale, compared within
            // 1e-6 by Tolerance.
            Assert.Equal(new[] { 1.0, -469 / GoProTestVideo.GyroScale, 7 / GoProTestVideo.GyroScale }, rows[7].Skip(1), new Tolerance());
        }

        [Theory]
        [InlineData("no telemetry", 2704, false, false, 3, "No GPS metadata stream found")]
        [InlineData("broken KLV", 2704, true, true, 3, "Broken GPMF metadata")]
        [InlineData("no GPS fix", 2704, true, false, 0, "No valid GPS points")]
        [InlineData("low resolution", 1920, true, false, 3, "lower than the required 2560x1440")]
        public void VideoThatCannotBeImportedIsRefused(string why, int width, bool withGps, bool brokenGpmf, int gpsFix, string error)
        {
            var video = Path.Combine(media, why + ".mp4");
            // Height is width × 9 / 16: 2704 gives 1521 and 1920 gives 1080, below the 1440 the
            // low-resolution case is refused for.
            GoProTestVideo.Write(video, width: width, height: width * 9 / 16, withGps: withGps, brokenGpmf: brokenGpmf, gpsFix: gpsFix);
            var gpx = Path.Combine(media, why + ".gpx");

            var e = Assert.ThrowsAny<Exception>(() => VideoImport.ImportVideoWithGpsAndImu(video, gpx, null, Path.Combine(media, why + ".csv"), true));
            Assert.Contains(error, e.Message);
            // A refused import leaves no GPX file behind.
            Assert.False(File.Exists(gpx));
        }

        [Fact]
        public void GpxTrackIsReadWithItsCommentsOrDefaults()
        {
            string gpx = Path.Combine(media, "track.gpx"), bare = Path.Combine(media, "bare.gpx");
            GoProTestVideo.WriteGpx(gpx, 30);
            GoProTestVideo.WriteGpx(bare, 5, withComments: false);

            var track = new LocalProjectGpsFileData();
            track.LoadGpsFileData(gpx, true);
            track.DataBasicCheck();
            Assert.Equal(30, track.Points.Count);
            // 30 points 0.1 s apart span 29 steps, so 2.9 s.
            Assert.Equal(TimeSpan.FromSeconds(2.9), track.TotalDuration);
            Assert.Equal((GoProTestVideo.Lat0 + 29e-5, 150, 3), (track.LastPoint.Latitude, track.LastPoint.Precision, track.LastPoint.Fix));

            var noComments = new LocalProjectGpsFileData();
            noComments.LoadGpsFileData(bare);
            // Without comments, every point defaults to precision 500 and fix 3; loading the same
            // file with true throws ProjectSubmitException.
            Assert.All(noComments.Points, p => Assert.Equal((500, 3), (p.Precision, p.Fix)));
            Assert.Throws<ProjectSubmitException>(() => new LocalProjectGpsFileData().LoadGpsFileData(bare, true));
        }

        private string Video(string name, int seconds, bool withGps = true)
        {
            var path = Path.Combine(media, name);
            GoProTestVideo.Write(path, seconds, withGps: withGps);
            return path;
        }

        /// <summary>
        /// Keeps the part of the file name before the first underscore, which for the GPS and gyro
        /// files is the video's stem.
        /// </summary>
        private static string Stem(string path)
        {
            return Path.GetFileName(path).Split('_')[0];
        }

        private sealed class Tolerance : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-6;

            /// <summary>
            /// Every value hashes to 0, so comparisons always fall through to Equals and its 1e-6
            /// tolerance.
            /// </summary>
            public int GetHashCode(double obj) => 0;
        }
    }
}
