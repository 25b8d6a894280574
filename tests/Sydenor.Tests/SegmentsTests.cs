using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Sydenor.Backend.AR.Model;
using Sydenor.Tests.TestData;
using Sydenor.UI.Elements.TextFields;
using Sydenor.UI.Screens.HeightProfile;
using Sydenor.Utils;
using UnityEngine.UIElements;
using Utils.GpsData;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Jobs J17 (segments) and J22 (height profile) on a route the server stand-in processed from a GPX with two climbs
    /// (flat 200 m, 1 km at 6 %, flat 500 m, 900 m at 6 %, flat 800 m), and the rules they rest on.
    /// </summary>
    [Collection("Program")]
    public class SegmentsTests
    {
        private const string Password = "seg123";
        private readonly ProgramRun run;

        public SegmentsTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void ClimbIsOfferedAndSegmentsAreAddedMovedAndValidated()
        {
            // Open logs in as the processed project's user and opens it.
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Open(ProcessedProject()).Concat(new[]
            {
                "click SegmentsButton", "waitfor plusButton", "wait 1", "show",
                // pick the first climb candidate, then change it to the second
                "click plusButton", "wait 1", "click Tooltip", "wait 1", "show",
                "click ChangeSegmentButton", "wait 1", "click Tooltip[2]", "wait 1",
                // a sprint at the cursor (route start) ends inside the first climb's area
                "click plusButton[2]", "wait 1", "show",
                "type Distance[2] 1900", "key Return", "wait 1", "show",
                "type Distance[2] 3000", "key Return", "wait 1", "show",
                "click SetEndButton", "wait 1", "show", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            // Splitting only on whole "> show" lines drops the text before the first show, so
            // shows[0] is the first listing.
            var shows = Regex.Split(output, "^> show$", RegexOptions.Multiline).Skip(1).ToArray();
            // One candidate for each of the GPX's two 6 % climbs.
            Assert.Equal(2, Regex.Matches(shows[0], "SegmentTimeline #CLIMB .*\\.widget").Count);
            Assert.Matches("#Distance .*\"191\\.9.*\\n.*#Length .*\"1000\\.0", Box(shows[1], "Climb"));
            // The second climb's box follows the GPX's second climb: from about 1700 m, about 900
            // m long.
            Assert.Matches("#Distance .*\"1692\\.0.*\\n.*#Length .*\"899\\.9", Box(shows[2], "Climb"));
            // ends inside a climb area; then within 300 m of the climb and too steep for a sprint; then valid; then back at the start
            Assert.Matches("#Length .*tooltip--error", Box(shows[2], "Sprint"));
            Assert.Matches("#Distance .*tooltip--error \"1900\"", Box(shows[3], "Sprint"));
            Assert.Matches("#AvgGrade .*tooltip--error \"5\\.9", Box(shows[3], "Sprint"));
            Assert.DoesNotContain("tooltip--error", Box(shows[4], "Sprint"));
            Assert.Matches("#Distance \"3000\"", Box(shows[4], "Sprint"));
            Assert.Matches("#Distance .*\"0\"", Box(shows[5], "Sprint"));
        }

        [Fact]
        public void SubmittingAFieldByReturnReportsTheValueClampedToItsRange()
        {
            // the segment distance fields submit through this callback
            var field = new FloatField();
            // 100 is above the 0–60 range, so the submit must report the clamped 60 once, and the
            // field must keep 60.
            field.SetMinMax(0, 60);
            var submitted = new List<float>();
            field.RegisterSubmitCallback<float>(e => submitted.Add(e.newValue));
            field.value = 100;
            // Return goes to the text element inside the field's input, where a typed key would
            // arrive.
            field.Q("unity-text-input").Q<TextElement>().SendEvent(new KeyDownEvent { keyCode = UnityEngine.KeyCode.Return });
            Assert.Equal(new[] { 60f }, submitted);
            Assert.Equal(60f, field.value);
        }

        [Fact]
        public void HeightProfileEditsSurviveRestartAndResetRestoresThem()
        {
            var data = ProgramRun.NewDataDir();
            var project = ProcessedProject();
            var profile = Path.Combine(data, "other.gpx");
            WriteClimbGpx(profile, 60);
            // Every height of the imported track becomes 300 m, the flat profile the later clamp
            // pulls towards.
            File.WriteAllText(profile, Regex.Replace(File.ReadAllText(profile), "<ele>[^<]*</ele>", "<ele>300</ele>"));
            // x 400 is about 670 m (on the first climb), x 1450 about 2600 m (top of the second climb)
            var edit = run.Player(data, Open(project).Concat(new[]
            {
                "click HeightProfileButton", "waitfor FlattenButton", "wait 1",
                "click HeightProfileGraph 400 20", "wait 1", "show", "click HeightProfileGraph 1450 20", "wait 1", "show",
                // select 0-1700 m by dragging, flatten it by dragging up inside; the same with smooth around 2600 m
                "drag HeightProfileGraph 40 20 960 20", "click FlattenButton", "drag HeightProfileGraph 500 600 500 400",
                "drag HeightProfileGraph 1340 20 1560 20", "click SmoothButton", "drag HeightProfileGraph 1450 600 1450 400",
                "wait 1", "click HeightProfileGraph 400 20", "wait 1", "show", "click HeightProfileGraph 1450 20", "wait 1", "show",
                "files " + profile, "click ImportProfileButton", "wait 1", "quit"
            }).ToArray());
            Assert.True(edit.ExitCode == 0, edit.Output);
            var heights = Heights(edit.Output);
            // Before any edit: 250 + (670 − 200) × 0.06 = 278.2 m, and 250 + 1000 × 0.06 + 900 ×
            // 0.06 = 364 m.
            Assert.Equal(new[] { 278.2f, 364f }, heights.Take(2));
            Assert.InRange(heights[2], 270f, 277f);
            Assert.InRange(heights[3], 355f, 363f);

            var restart = run.Player(data, new[]
            {
                "waitfor NameLabel", "click NameLabel", "waitfor StartField", "wait 1", "click HeightProfileButton", "waitfor FlattenButton", "wait 1",
                "click HeightProfileGraph 400 20", "wait 1", "show", "click HeightProfileGraph 1450 20", "wait 1", "show",
                "click ResetButton", "wait 1", "click HeightProfileGraph 400 20", "wait 1", "show",
                "click HeightProfileGraph 1450 20", "wait 1", "show",
                // clamp around 670 m towards the imported profile, flat at 300 m, chosen in the Clamp button's pop-up
                "drag HeightProfileGraph 300 20 500 20", "click ClampButton", "click ClampButton", "click name[4]",
                "drag HeightProfileGraph 400 600 400 400", "click HeightProfileGraph 400 20", "wait 1", "show", "quit"
            });
            Assert.True(restart.ExitCode == 0, restart.Output);
            var restartHeights = Heights(restart.Output);
            // After the restart the edited heights come back first. Reset then restores 278.2 m
            // and 364 m.
            Assert.Equal(heights.Skip(2).Concat(new[] { 278.2f, 364f }), restartHeights.Take(4));
            // Clamping towards the flat 300 m profile lifts 278.2 m to between 290 m and 300 m.
            Assert.InRange(restartHeights[4], 290f, 300f);
            Assert.Contains("Label #name \"other.gpx\"", restart.Output);
        }

        [Fact]
        public void ClimbDetectorFindsCategorisedClimbsAfterTheStart()
        {
            // 10 m steps: flat 300 m, 1 km at 6 %, flat 1 km, 600 m at 6 %, flat 500 m, 1 km at 10 %
            var grades = new List<double>();
            // Each section becomes metres / 10 steps of its grade; for example, 1000 m at 6 %
            // gives 100 steps.
            foreach (var (metres, grade) in new[] { (300, 0.0), (1000, 6), (1000, 0), (600, 6), (500, 0), (1000, 10) })
            {
                grades.AddRange(Enumerable.Repeat(grade, metres / 10));
            }
            // One distance more than steps, since points bound the steps.
            var distances = Enumerable.Range(0, grades.Count + 1).Select(i => i * 10.0).ToList();
            // Each 10 m step at g % rises g / 10 m. For example, 100 steps at 6 % rise 60 m, the
            // gain asserted below.
            var altitudes = distances.Select((_, i) => 100 + grades.Take(i).Sum() / 10).ToList();

            var climbs = ClimbDetector.DetectClimbs(distances, altitudes, 0, distances.Last());

            // the 600 m climb (category 5 below 800 m) is dropped
            Assert.Equal(2, climbs.Count);
            Assert.Equal((300, 1300, "5"), (climbs[0].StartDistance, climbs[0].EndDistance, climbs[0].Category));
            Assert.Equal(6, climbs[0].AverageGradePercent, 3);
            Assert.Equal(60, climbs[0].ElevationGainMeters, 3);
            // The last climb starts at 300 + 1000 + 1000 + 600 + 500 = 3400 m.
            Assert.Equal((3400, 4400, "4"), (climbs[1].StartDistance, climbs[1].EndDistance, climbs[1].Category));

            // the first 100 m after the start are never part of a climb; a climb cut below 500 m is none
            var late = ClimbDetector.DetectClimbs(distances, altitudes, 250, distances.Last());
            // Starting at 250 m, the first climb begins 100 m later, at 350 m.
            Assert.Equal(350, late[0].StartDistance);
            // Starting at 850 m, the first climb is cut to 950–1300 m. At 350 m, below 500 m, it
            // is dropped, leaving only the 10 % climb.
            Assert.Single(ClimbDetector.DetectClimbs(distances, altitudes, 850, distances.Last()));
        }

        [Fact]
        public void ImportedProfileIsSmoothedOverItsMappedPointsOnly()
        {
            // an imported track maps no height (-10000) to the route points it does not cover
            var sma = typeof(HeightProfileScreenController).Assembly.GetType("Utils.GpsData.GpsUtils").GetMethod("ApplySmaToAltitude");
            var points = new[] { -10001f, -10001f, 100f, 110f, 120f, 130f }
                .Select((a, i) => new SimplifiedGpsDataPoint { Distance = i * 10, Altitude = a }).ToList();
            var smoothed = (List<SimplifiedGpsDataPoint>)sma.Invoke(null, new object[] { points, 3, -10000f });
            // With a window of 3, the edge points average only mapped neighbours: 100 and 110 give
            // 105, 120 and 130 give 125.
            Assert.Equal(new[] { -10001f, -10001f, 105f, 110f, 120f, 125f }, smoothed.Select(p => p.Altitude));

            // a track that starts 90 m (10 x 0.000126° east) beside the route at 300 m and joins it at 500 m maps no height before 300 m,
            // then its heights (here the route's, 250 m + 1 m per point) at each route point's own distance
            var route = Enumerable.Range(0, 101).Select(i => new GpsDataPoint { Latitude = 50 + i * 10 / 111195.0, Longitude = 14.4, RelativeDistance = i * 10, Altitude = 250 + i }).ToArray();
            var track = route.Skip(30).Select((p, i) => new GpsDataPoint { Latitude = p.Latitude, Longitude = 14.4 + Math.Clamp(20 - i, 0, 10) * 0.000126, Altitude = p.Altitude }).ToArray();
            for (var i = 1; i < track.Length; i++)
            {
                // Points 11 to 20 run 10 m north and about 9 m back west, √(10² + 9²) ≈ 13.5 m.
                // The other steps are 10 m.
                track[i].RelativeDistance = track[i - 1].RelativeDistance + (i > 10 && i <= 20 ? 13.5f : 10);
            }
            var mapped = GpsSyncUtils.HeightProfileMapping(track, route, out _, -10000f);
            Assert.Equal(route.Select(p => p.RelativeDistance), mapped.Select(p => p.Distance));
            Assert.All(mapped.Take(30), p => Assert.Equal(-10000f, p.Altitude));
            // Route point i + 30 has height 280 + i, so each mapped height must lie within 3 m of
            // it.
            Assert.All(mapped.Skip(30), (p, i) => Assert.InRange(p.Altitude, 277f + i, 283f + i));
        }

        [Fact]
        public void HeightProfileHelperFindsPointsAndTheRangeFlattensToAStraightLine()
        {
            var profile = new HeightProfileHelper(new[] { (0f, 100f), (10f, 110f), (20f, 100f), (30f, 130f) }
                .Select(p => new SimplifiedGpsDataPoint { Distance = p.Item1, Altitude = p.Item2, Visible = true }).ToList());

            // 5 m lies halfway between 100 m and 110 m.
            Assert.Equal(105f, profile.GetInterpolatedPoint(5).Altitude, 3);
            Assert.Equal(100f, profile.GetInterpolatedPoint(-5).Altitude, 3); // clamped to the ends
            Assert.Equal(130f, profile.GetInterpolatedPoint(99).Altitude, 3);
            Assert.Equal(2, profile.GetNearestPoint(17).index);
            // Only the points at 10 m and 20 m lie inside 5–25 m.
            Assert.Equal(new[] { 1, 2 }, profile.GetPointIndices(5, 25));
            Assert.Equal((100f, 130f), (profile.MinAltitude, profile.MaxAltitude));
            Assert.Equal(new[] { 0f, 20f }, profile.GetPoints(0, 30, 2).Select(p => p.Distance));
            var uniform = profile.GetUniformPoints(0, 30, 7);
            // Seven uniform points over 0–30 m are 5 m apart, so index 5 is at 25 m, halfway from
            // 100 m to 130 m.
            Assert.Equal(115f, uniform[5].Altitude, 3);

            // a dragged range selects its points; flatten moves each inner point towards the line between the range ends,
            // and a locked point splits the range
            var roi = new HeightProfileScreenController.PointRoi(profile);
            // Ends given in reverse order still select the whole range.
            roi.Set(30, 0);
            Assert.Equal(new[] { 0, 1, 2, 3 }, roi.SelectedPointIndices);
            var whole = roi.SelectedPointIndicesIntervals(new int[0]).Single();
            // The line from (0 m, 100 m) to (30 m, 130 m) rises 1 m per metre, so it gives 120 m
            // at 20 m.
            Assert.Equal(120f, whole.RelaxedAltitude(2), 3);
            Assert.Equal(1f, whole.Incline, 3);
            var split = roi.SelectedPointIndicesIntervals(new[] { 2 });
            // The locked point ends one interval and starts the next, so it belongs to both.
            Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 2, 3 } }, split.Select(i => i.Indices));
            roi.Reset();
            Assert.False(roi.IsInRange(10));
        }

        private static string Box(string show, string title)
        {
            // The box runs from its title label to its set-start or change-segment button, and
            // only its field lines are kept.
            var lines = show.Split('\n').SkipWhile(l => !l.Contains("Label \"" + title + "\"")).Skip(1)
                .TakeWhile(l => !l.Contains("Button #SetStartButton") && !l.Contains("Button #ChangeSegmentButton"));
            return string.Join("\n", lines.Where(l => l.Contains("UnitFloatField")));
        }

        private static List<float> Heights(string output)
        {
            return Regex.Split(output, "^> show$", RegexOptions.Multiline).Skip(1)
                .Select(s => float.Parse(Regex.Match(s, "cursor--height \"([0-9.]+)m\"").Groups[1].Value, CultureInfo.InvariantCulture))
                .ToList();
        }

        private static IEnumerable<string> Open((string Email, string TaskId) project) => ProgramRun.Open(project.Email, Password);

        // A point every 10 m north; the times spread over the video.
        private static void WriteClimbGpx(string path, int seconds)
        {
            // 341 points at 10 m steps span 0–3400 m.
            const int count = 341;
            var points = Enumerable.Range(0, count).Select(i =>
            {
                double d = i * 10.0;
                // The climbs run from 200–1200 m and 1700–2600 m at 6 %. For example, d = 670
                // gives 250 + 470 × 0.06 = 278.2.
                double ele = 250 + (Math.Clamp(d - 200, 0, 1000) + Math.Clamp(d - 1700, 0, 900)) * 0.06;
                return string.Format(CultureInfo.InvariantCulture,
                    "<trkpt lat=\"{0:0.0000000}\" lon=\"14.4\"><ele>{1:0.##}</ele><time>{2:yyyy-MM-ddTHH:mm:ss.fffZ}</time></trkpt>",
                    50 + d / 111195.0, ele, GoProTestVideo.DefaultStart.AddSeconds(seconds * i / (count - 1.0)));
            });
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<gpx version=\"1.1\" creator=\"test\" " +
                                    "xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><trkseg>" + string.Concat(points) + "</trkseg></trk></gpx>");
        }

        private (string Email, string TaskId) ProcessedProject() => run.ProcessedProject(Password, "Climbs", 60, writeGpx: WriteClimbGpx);
    }
}
