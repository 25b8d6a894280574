/*
 * Drives the Player through the lane width, lighting and visibility screens of a project the
 * fixture has already processed. It then restarts the Player on the same data folder to check that
 * the edits were saved, and finally tests the controllers and helpers behind those screens
 * directly. Open logs in, presses a step button and waits for a control before the test's own
 * commands. The direct tests reach the private lighting merge by reflection, and check lane and
 * animation interpolation, sun position and time-zone lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using GeoTimeZone;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Serialization;
using Sydenor.Tests.TestData;
using Sydenor.Utils.Utils;
using TimeZoneConverter;
using UnityEngine;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Jobs J18 (lane width, traffic side), J20 (lighting, sun position) and J21 (visibility, object overrides, model
    /// animation) on a processed project, and the rules they rest on.
    /// </summary>
    [Collection("Program")]
    public class LaneLightingVisibilityTests
    {
        /// <summary>
        /// Password handed to ProcessedProject and used again by Open to log in to the email it
        /// returns.
        /// </summary>
        private const string Password = "lane123";
        private readonly ProgramRun run;

        public LaneLightingVisibilityTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void LaneKeyframesWidenAndLeftHandTrafficSurviveRestart()
        {
            var data = ProgramRun.NewDataDir();
            // Widths 2 and 1.5 are typed at the current frame. After JumpFF2, two alt+UpArrow
            // presses give (-2.20, 1.70), 0.1 per press on each side, with the left side shown as
            // negative.
            var edit = run.Player(data, Open(ProcessedProject(), "LaneWidthButton", "WidthSlider", new[]
            {
                "click Current", "type WidthLeftField 2", "type WidthRightField 1.5",
                "click JumpFF2", "key alt+UpArrow", "key alt+UpArrow", "wait 1", // widens a new keyframe on both sides
                "click LeftHandToggle", "wait 1", "show", "quit"
            }));
            Assert.True(edit.ExitCode == 0, edit.Output);
            Assert.Contains("#WidthSlider \"(-2.20, 1.70)\"", edit.Output);
            Assert.Contains("#LeftHandToggle \"true\"", edit.Output);

            // The restart opens the project again and only passes if the typed widths and the
            // left-hand toggle were saved.
            var restart = run.Player(data, "waitfor NameLabel", "click NameLabel", "waitfor StartField", "wait 1", "click LaneWidthButton",
                "waitfor WidthLeftField 2", "waitfor WidthRightField 1.5", "waitfor LeftHandToggle true", "quit");
            Assert.True(restart.ExitCode == 0, restart.Output);
        }

        [Fact]
        public void LightingKeyframesAndSunFromDateSurviveRestart()
        {
            var data = ProgramRun.NewDataDir();
            var edit = run.Player(data, Open(ProcessedProject(), "LightingButton", "IntensitySlider", new[]
            {
                "click Current", "type IntensitySlider 80", "click JumpFF2", "type IntensityField 40",
                // noon summer time at 50 N 14 E (Europe/Prague) is 10:00 UTC
                "type DayMonth 06-21", "type HourMinute 12:00", "key Return", "wait 1", "show", "quit"
            }));
            Assert.True(edit.ExitCode == 0, edit.Output);
            // With the date and time entered, the sun fields show height 60 and azimuth 148.
            Assert.Contains("#HeightField \"60\"", edit.Output);
            Assert.Contains("#AzimuthField \"148\"", edit.Output);

            // After the restart, intensity 80 is read where the first key was set and 40 after one
            // JumpFF2, along with the saved sun height.
            var restart = run.Player(data, "waitfor NameLabel", "click NameLabel", "waitfor StartField", "wait 1", "click LightingButton",
                "waitfor IntensityField 80", "click JumpFF2", "waitfor IntensityField 40", "waitfor HeightField 60", "quit");
            Assert.True(restart.ExitCode == 0, restart.Output);
        }

        [Fact]
        public void PublishedShadowEdgesBlendTheLightingKeysAround()
        {
            // GenerateMergedLightingAndShading is private and static, so it is found by reflection
            // and invoked with a null target.
            var merge = typeof(ARDataHelperEditor).GetMethod("GenerateMergedLightingAndShading", BindingFlags.NonPublic | BindingFlags.Static);
            var scene = new ARSceneData
            {
                Lightings = new List<ARLightingKeyPointData>(),
                Shadings = new List<ARShadingKeyPointData> { new() { Frame = 50, InShadow = true }, new() { Frame = 80, InShadow = false } }
            };
            // shadows without lighting keys: the shadow edges (5 frames outside) take the default light
            var merged = (List<ARLightingKeyPointData>)merge.Invoke(null, new object[] { scene });
            // The in-shadow key at 50 yields an edge 5 frames before it at 45, and the
            // out-of-shadow key at 80 one 5 frames after it at 85.
            var edge = merged.Single(k => k.Frame == 45);
            Assert.Equal((1f, 1f, 0.5f, 1f), (edge.Intensity, edge.ShadowStrength, edge.Temperature, edge.Ambient));

            // lighting 0 at frame 0 and 1 at frame 100: the edges at 45 and 85 blend forward between the two keys
            scene.Lightings = new List<ARLightingKeyPointData> { new() { Frame = 0 }, new() { Frame = 100, Intensity = 1 } };
            merged = (List<ARLightingKeyPointData>)merge.Invoke(null, new object[] { scene });
            // A linear blend: frame 45 is 45/100 of the way from 0 to 1, giving 0.45, and frame 85
            // gives 0.85.
            Assert.Equal(0.45f, merged.Single(k => k.Frame == 45).Intensity, 3);
            Assert.Equal(0.85f, merged.Single(k => k.Frame == 85).Intensity, 3);
        }

        [Fact]
        public void VisibilityKeyframesObjectOverrideAndAnimationSurviveRestart()
        {
            var data = ProgramRun.NewDataDir();
            var (email, taskId) = ProcessedProject();
            var edit = run.Player(data, Open((email, taskId), "ObjectsButton", "GalleryScrollView", new[]
            {
                // a pine tree 30 m on, then the Visibility screen
                "click JumpFF2", "click JumpFF2", "click JumpFF2", "wait 1", "waitfor Label Pine tree", "click Label[2]",
                "hover Texture 900 800", "click Texture 900 800", "wait 1",
                "click VisibilityButton", "waitfor VisibilitySlider", "type VisibilitySlider 120", "wait 1",
                "click ObjectsVisibilityToggle", "drag TimelineView 0 0 1900 1070", "type ObjectVisibilityField 20", "wait 1", "show",
                // a wall mask animated: a key here, one 10 m on at 12 m from the camera
                "click Masking", "waitfor Label Wall mask", "click Label[1]", "hover Texture 900 800", "click Texture 900 800", "wait 1",
                "drag TimelineView 0 0 1900 1070", "click AnimationToggle", "click JumpFF2", "wait 1",
                "click InsertCurrentDistanceButton", "type DistanceField 12", "key Return", "wait 1", "show", "quit"
            }));
            Assert.True(edit.ExitCode == 0, edit.Output);
            Assert.Contains("#ObjectVisibilityField \"20\"", edit.Output);
            Assert.Contains("#AnimationToggle \"Remove Animation\"", edit.Output);

            var restart = run.Player(data, "waitfor NameLabel", "click NameLabel", "waitfor StartField", "wait 1", "click VisibilityButton",
                "waitfor VisibilityField 120", "quit");
            Assert.True(restart.ExitCode == 0, restart.Output);
            // scene.json is searched across the whole data folder, and the file whose path
            // contains the task id is taken.
            var sceneFile = Directory.GetFiles(data, "scene.json", SearchOption.AllDirectories).Single(f => f.Contains(taskId));
            // Only the first line of the file is parsed as JSON; models are found in it by name.
            var models = JsonNode.Parse(File.ReadAllLines(sceneFile)[0])["models"].AsArray();
            var tree = models.Single(m => (string)m["name"] == "Pine tree");
            // The per-object visibility set on the Visibility screen is saved as Custom_visibility
            // true on the Pine tree.
            Assert.True((bool)tree["Custom_visibility"]);
            var mask = models.Single(m => (string)m["name"] == "Wall mask");
            var keys = mask["animation"].AsArray();
            // Two animation keys are saved for the mask: the first where the animation was turned
            // on, the second after JumpFF2 with distance 12.
            Assert.Equal(2, keys.Count);
            Assert.Equal(12f, (float)keys[1]["distance"]);
        }

        [Fact]
        public void ModelAnimationInterpolatesBetweenKeysInFrameOrder()
        {
            var models = new ARSceneModelsControllerEditor(null, new GameObject("models"));
            // Keys are given out of frame order, yet frame 50 yields 0.5, halfway between the key
            // at 0 (distance 0) and the key at 100 (distance 1), so lookup uses frame order.
            var keys = new List<ARAnimationKey> { new(300, 7, null), new(0, 0, null), new(100, 1, null), new(200, 3, null) };
            Assert.True(models.TryGetAnimationKey(keys, 50, out var key));
            Assert.Equal(0.5f, key.Distance, 3);
        }

        [Fact]
        public void LaneWidthInterpolatesBetweenKeyframes()
        {
            var lanes = new ARSceneLaneWidthControllerEditor(new GameObject("lanes")) { HelpersActive = false };
            Assert.Equal((1f, 0.5f), lanes.GetLaneWidth(5)); // the default lane without keyframes

            lanes.AddKeyPoint(new ARLaneWidthModel { Id = Guid.NewGuid(), Frame = 30, Left = 3, Right = 1 });
            lanes.AddKeyPoint(new ARLaneWidthModel { Id = Guid.NewGuid(), Frame = 10, Left = 1, Right = 2 });
            Assert.Equal((1f, 2f), lanes.GetLaneWidth(0)); // held before the first
            // Frame 20 is halfway between the keys at 10 (1, 2) and 30 (3, 1), giving (2, 1.5);
            // keys added later-first still come back sorted by frame.
            Assert.Equal((2f, 1.5f), lanes.GetLaneWidth(20));
            Assert.Equal((3f, 1f), lanes.GetLaneWidth(99)); // held after the last
            Assert.Equal(new[] { 10f, 30f }, lanes.GetKeyPoints().Select(p => p.Frame));
        }

        [Fact]
        public void SunPositionFollowsPlaceAndTime()
        {
            // solar noon at 14 E on the June solstice: due south, 90 - 50 + 23.44 degrees high
            var (azimuth, elevation) = SunPosition.GetAzEl(50, 14, new DateTime(2024, 6, 21, 11, 3, 0, DateTimeKind.Utc));
            // An azimuth near 180 is due south; 90 − 50 + 23.44 = 63.44 falls inside the asserted
            // elevation range.
            Assert.InRange(azimuth, 178, 182);
            Assert.InRange(elevation, 63.2, 63.7);

            // the morning sun is in the east, the night sun below the horizon
            (azimuth, elevation) = SunPosition.GetAzEl(50, 14, new DateTime(2024, 6, 21, 5, 0, 0, DateTimeKind.Utc));
            Assert.InRange(azimuth, 60, 100);
            Assert.True(elevation > 0);
            // 23:00 UTC is 01:00 local summer time, with the sun below the horizon.
            Assert.True(SunPosition.GetAzEl(50, 14, new DateTime(2024, 6, 21, 23, 0, 0, DateTimeKind.Utc)).elevation < 0);
        }

        [Fact]
        public void TimeZoneComesFromThePlace()
        {
            // The zone found for 50 N 14 E becomes a TimeZoneInfo: local noon is 10:00 UTC in June
            // at UTC+2 and 11:00 UTC in January at UTC+1.
            var prague = TZConvert.GetTimeZoneInfo(TimeZoneLookup.GetTimeZone(50, 14).Result);
            Assert.Equal(new DateTime(2024, 6, 21, 10, 0, 0),
                TimeZoneInfo.ConvertTimeToUtc(new DateTime(2024, 6, 21, 12, 0, 0, DateTimeKind.Unspecified), prague));
            Assert.Equal(new DateTime(2024, 1, 21, 11, 0, 0),
                TimeZoneInfo.ConvertTimeToUtc(new DateTime(2024, 1, 21, 12, 0, 0, DateTimeKind.Unspecified), prague));
            Assert.Equal("America/New_York", TimeZoneLookup.GetTimeZone(40.7, -74).Result);
            // Etc zone names invert the sign, so Etc/GMT+8 is UTC−8, the offset that 120 W divided
            // by 15 gives.
            Assert.Equal("Etc/GMT+8", TimeZoneLookup.GetTimeZone(-45, -120).Result); // open sea: by longitude
        }

        /// <summary>
        /// Logs in to the processed project's account, presses the step button, waits for the named
        /// control, then appends the test's commands.
        /// </summary>
        private static string[] Open((string Email, string TaskId) project, string stepButton, string waitFor, IEnumerable<string> commands) =>
            ProgramRun.Open(project.Email, Password).Concat(new[] { "click " + stepButton, "waitfor " + waitFor }).Concat(commands).ToArray();

        /// <summary>
        /// Asks the fixture for a processed project named Lane ride under this class's password,
        /// returning the login email and task id.
        /// </summary>
        private (string Email, string TaskId) ProcessedProject() => run.ProcessedProject(Password, "Lane ride", 20);
    }
}
