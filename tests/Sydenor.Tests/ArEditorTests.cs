using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Sydenor.Backend.AR;
using Sydenor.Tests.TestData;
using SydenorLib.AR;
using SydenorLib.Video;
using UnityEngine;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>
    /// Jobs J16, J28-J30 of the AR editor on a project the server stand-in processed from an uploaded GoPro video and GPX,
    /// and the rules they rest on (route and video sync, undo/redo history).
    /// </summary>
    [Collection("Program")]
    public class ArEditorTests
    {
        private const string Password = "ar123";
        private readonly ProgramRun run;

        public ArEditorTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void StartAndFinishMoveUndoRedoAndSurviveRestart()
        {
            var data = ProgramRun.NewDataDir();
            var edit = run.Player(data, Open(ProcessedProject()).Concat(new[]
            {
                "click JumpFF2", "click JumpFF2", "click JumpFF2", "click JumpFF2", "click JumpFF2", "wait 1",
                "click SetStartButton", "wait 1", "waitfor StartField 58",
                "click Undo", "waitfor StartField 8",
                "click Redo", "waitfor StartField 58",
                "type FinishField 300", "waitfor FinishField 300",
                "type FinishField 50", "wait 1", "show", "type FinishField 300", "quit"
            }).ToArray());
            Assert.True(edit.ExitCode == 0, edit.Output);
            // the finish keeps the minimum route length (500 frames) after the start
            Assert.Matches("#FinishField \"1[0-9]{2}\\.?[0-9]*\"", edit.Output);

            var restart = run.Player(data, "waitfor NameLabel", "click NameLabel", "waitfor StartField 58", "waitfor FinishField 300", "quit");
            Assert.True(restart.ExitCode == 0, restart.Output);
        }

        [Fact]
        public void StepButtonsOpenTheirScreens()
        {
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Open(ProcessedProject()).Concat(new[]
            {
                "click ContinueButton", "wait 2", "show",
                "click LaneWidthButton", "waitfor WidthSlider",
                "click LightingButton", "waitfor IntensitySlider",
                "click FinalizeButton", "waitfor RouteNameField",
                "click StartFinishButton", "waitfor StartField", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            Assert.Contains("#SegmentsScreen(Clone)", output);
        }

        [Fact]
        public void PlayJumpsAndSpeedChangeTheDistance()
        {
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Open(ProcessedProject()).Concat(new[]
            {
                "waitfor CurrentDistanceLabel 0 m",
                "click JumpFF2", "waitfor CurrentDistanceLabel 10 m",
                "click JumpRW2", "waitfor CurrentDistanceLabel 0 m",
                "type SpeedSlider 1", "waitfor SpeedLabel 200 km/h",
                "click Play", "wait 1", "click Play", "wait 1", "show", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            var label = output.Split('\n').Last(l => l.Contains("#CurrentDistanceLabel"));
            Assert.DoesNotContain("\"0 m\"", label);
        }

        [Fact]
        public void DisplayOptionTogglesItsLayer()
        {
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(), Open(ProcessedProject()).Concat(new[]
            {
                "click VisibilityMenu", "wait 1", "show", "click Trajectory", "wait 1", "show", "quit"
            }).ToArray());

            Assert.True(exitCode == 0, output);
            var states = output.Split('\n').SkipWhile(l => !l.Contains("\"Trajectory\"")).ToList();
            Assert.DoesNotContain(".checked", states[1]);
            var after = states.SkipWhile(l => !l.StartsWith("> click Trajectory")).SkipWhile(l => !l.Contains("\"Trajectory\"")).ToList();
            Assert.Contains(".checked", after[1]);
        }

        [Fact]
        public void RouteAndVideoSyncMapFramesAndDistances()
        {
            // 11 frames 1 m apart heading north
            var route = new ARRoute(new ARRouteData
            {
                CameraPositions = Enumerable.Range(0, 11).Select(i => new Vector3(0, 1.5f, i)).ToArray(),
                CameraHeight = 1.5f
            }, 0);
            Assert.Equal(10f, route.GetDistanceForFrame(10), 3);
            Assert.Equal(2.5f, route.GetDistanceForFrame(2.5f), 3);
            Assert.Equal(4.5f, route.GetFrameAtDistance(4.5f), 3);
            Assert.Equal(10f, route.GetFrameAtDistance(99)); // clamped to the last frame
            Assert.Equal(0f, route.GetMainRiderPosition(3).y, 3);

            // GPS: 0 m at 0 s, 10 m at 1 s, standing until 2 s, 30 m at 3 s; 30 fps
            var sync = new VideoPointsSync(new List<VideoPoint>
            {
                new VideoPoint { Distance = 0, Time = 0 }, new VideoPoint { Distance = 10, Time = 1 },
                new VideoPoint { Distance = 10, Time = 2 }, new VideoPoint { Distance = 30, Time = 3 }
            }, 30);
            Assert.Equal(15f, sync.GetVideoFrameAtDistance(5), 3);
            Assert.Equal(30f, sync.GetVideoFrameAtDistance(10), 3); // start of the standstill
            Assert.Equal(10f, sync.GetDistanceForVideoFrame(45), 3);
            Assert.Equal(20f, sync.GetDistanceForVideoFrame(75), 3);
            Assert.Equal(30f, sync.GetDistanceForVideoFrame(500), 3);
            Assert.Equal(90f, sync.LastVideoFrame);
        }

        [Fact]
        public void HistoryUndoesAndRedoesInOrder()
        {
            var state = new List<int>();
            var history = new History<List<int>>(state, null);
            foreach (var value in new[] { 1, 2 })
            {
                state.Add(value);
                history.Record(new AddStep(value));
            }

            history.Undo();
            Assert.Equal(new[] { 1 }, state);
            history.Undo();
            Assert.Empty(state);
            Assert.False(history.CanUndo);
            history.Redo();
            Assert.Equal(new[] { 1 }, state);

            // a new step drops what could be redone
            state.Add(3);
            history.Record(new AddStep(3));
            Assert.False(history.CanRedo);
            history.Undo();
            Assert.Equal(new[] { 1 }, state);
        }

        private sealed class AddStep : HistoryStep<List<int>>
        {
            private readonly int value;

            public AddStep(int value)
            {
                this.value = value;
            }

            public override void Undo(List<int> ctrl) => ctrl.Remove(value);

            public override void Redo(List<int> ctrl) => ctrl.Add(value);
        }

        private static IEnumerable<string> Open((string Email, string TaskId) project) => ProgramRun.Open(project.Email, Password);

        private (string Email, string TaskId) ProcessedProject(int seconds = 60) => run.ProcessedProject(Password, "AR ride", seconds);
    }
}
