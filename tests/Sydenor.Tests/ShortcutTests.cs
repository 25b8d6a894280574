/*
 * Checks keyboard shortcuts, tooltips and the F3 debug overlay by running scripted Player sessions
 * against the shared ProgramRun fixture and parsing each "show" dump. Two tests skip the Player
 * and work on ShortcutList and ScreenInputHandler in-process. The cutting test writes a temporary
 * GoPro video, creates a project through the UI, and reads the "VF:" frame number from every dump
 * to measure how far each key moved. The repeat test advances frames itself through EngineHost
 * with real sleeps, so its expectations rest on wall-clock delays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Sydenor.Tests.TestData;
using Sydenor.UI.Screens;
using Sydenor.UI.Shortcuts;
using UnityEngine;
using Xunit;

namespace Sydenor.Tests
{
    /// <summary>Jobs J33 (shortcuts, tooltips) and J34 (debug bar) from the Player's start, and the rules they rest on.</summary>
    [Collection("Program")]
    public class ShortcutTests
    {
        /// <summary>
        /// Shared fixture of the "Program" collection; one instance serves every test class in it.
        /// </summary>
        private readonly ProgramRun run;

        public ShortcutTests(ProgramRun run)
        {
            this.run = run;
        }

        [Fact]
        public void CuttingShortcutsActAndTooltipShowsTheShortcut()
        {
            // Media goes in its own temporary folder, and the finally block deletes it even when
            // an assertion fails.
            var media = Directory.CreateTempSubdirectory("sydenor-shortcuts").FullName;
            var video = Path.Combine(media, "GX010001.MP4");
            GoProTestVideo.Write(video, seconds: 5);
            try
            {
                // Logs in, creates a project, imports the video and reaches the cutting screen.
                // JumpRW2 sets a starting frame, and each key step is followed by a show so its
                // effect can be measured.
                var (exitCode, output) = run.Player(ProgramRun.NewDataDir(),
                    "waitfor LoginButton",
                    "type EmailTextField user@example.com",
                    "type PasswordTextField user123",
                    "click LoginButton",
                    "waitfor NewProjectButton",
                    "click NewProjectButton",
                    "waitfor ProjectNameTextField",
                    "type ProjectNameTextField Ride",
                    "click CreateProjectButton",
                    "waitfor InitialBox",
                    "files " + video,
                    "click Button",
                    "waitfor ContinueButton",
                    "click ContinueButton",
                    "waitfor CutIn",
                    "wait 2",
                    "click JumpRW2", "show",
                    "key RightArrow", "show",        // 10 frames forward
                    "key shift+RightArrow", "show",  // the optional modifier: 1 frame
                    "key alt+RightArrow", "show",    // another modifier: nothing
                    "key LeftArrow", "show",
                    "key Space", "wait 0.5", "key Space", "show",
                    "hover JumpRW1",
                    "wait 0.7",
                    "show",
                    "quit");

                Assert.True(exitCode == 0, output);
                // Each show dump holds one "VF: n" label. Index 0 is after JumpRW2, 1 to 4 follow
                // the four arrow keys, 5 follows the play/pause pair, and 6 follows the hover.
                var frames = output.Split("> show").Skip(1).Select(s => double.Parse(Regex.Match(s, "\"VF: ([0-9.]+)\"").Groups[1].Value)).ToList();
                // Differences between consecutive frames: RightArrow +10, shift+RightArrow +1,
                // alt+RightArrow 0 because that modifier is not bound, LeftArrow -10.
                Assert.True(frames.Zip(frames.Skip(1), (a, b) => b - a).Take(4).SequenceEqual(new[] { 10.0, 1, 0, -10 }), output);
                // Half a second of playback must move the video by more than 5 frames.
                Assert.True(frames[5] > frames[4] + 5, output); // played
                // The tooltip lists the plain key and then the Shift variant with its step.
                Assert.Matches("Label .text \"10 frames back\"\\s+Label .shortcut \"LeftArrow, 1 frame: Shift \\+ LeftArrow\"", output);
            }
            finally
            {
                Directory.Delete(media, true);
            }
        }

        [Fact]
        public void F3CyclesTheDebugBar()
        {
            // The first show comes before any F3, so the overlay is dumped in its starting state
            // and then after each of three presses.
            var (exitCode, output) = run.Player(ProgramRun.NewDataDir(),
                "waitfor LoginButton", "show", "key F3", "show", "key F3", "show", "key F3", "show", "quit");

            Assert.True(exitCode == 0, output);
            // Match.Value is an empty string when a dump has no IMGUI line, which is how the
            // hidden state appears.
            var overlays = output.Split("> show").Skip(1).Select(s => Regex.Match(s, "IMGUI .*").Value).ToList();
            Assert.Matches("^IMGUI \"FPS: \\d+\" \"A: .+\" \"R: .+\" \"G: .+\" \"VF: .+\"$", overlays[0]);
            Assert.EndsWith("\"FPS\" \"Memory\"", overlays[1]);
            // After the second F3 no IMGUI overlay is drawn at all.
            Assert.Equal("", overlays[2]);
            Assert.DoesNotContain("Memory", overlays[3]);
            Assert.StartsWith("IMGUI \"FPS: ", overlays[3]);
        }

        [Fact]
        public void ListKeepsTheEntriesOfBothPlatformsAndMac()
        {
            var list = ScriptableObject.CreateInstance<ShortcutList>();
            // The entry list is a private serialized field, so the test fills it by reflection
            // with three Undo entries that differ only in platform.
            typeof(ShortcutList).GetField("shortcuts", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(list,
                new[] { Platform.Both, Platform.Windows, Platform.MacOSX }
                    .Select(p => new ShortcutEntry { ActionType = ShortcutActionType.HistoryUndo, Action = new ShortcutCombo { Key = KeyCode.Z, Platform = p } })
                    .ToList());

            // GetShortcuts keeps the Both and MacOSX entries in their order and drops the Windows
            // one.
            Assert.Equal(new[] { Platform.Both, Platform.MacOSX }, list.GetShortcuts().Select(s => s.Action.Platform));
        }

        [Fact]
        public void HeldArrowRepeatsAfterTheFirstDelayThenAtTheRepeatRate()
        {
            var handler = new GameObject("input").AddComponent<ScreenInputHandler>();
            handler.DelayBeforeFirstRepeatingMs = 400;
            handler.DelayBetweenRepeatingMs = 200;
            handler.RepeatingKeysMonitor.Add(KeyCode.RightArrow);
            var repeats = new List<bool>();
            // Sleeps, steps one engine frame, then records whether the handler reported a key-down
            // for that frame.
            void FrameAfter(int ms)
            {
                Thread.Sleep(ms);
                EngineHost.Frame();
                repeats.Add(handler.GetKeyDown(KeyCode.RightArrow));
            }

            EngineHost.SetKey(KeyCode.RightArrow, true);
            FrameAfter(0);
            FrameAfter(200);  // 200 ms held: no repeat yet
            FrameAfter(300);  // 500 ms: the first repeat
            FrameAfter(0);
            FrameAfter(250);  // 750 ms: the next
            EngineHost.SetKey(KeyCode.RightArrow, false);
            FrameAfter(250);
            UnityEngine.Object.Destroy(handler.gameObject);

            // Trace: press at 0 ms gives false; 200 ms gives false (under the 400 ms first delay);
            // 500 ms gives true (first repeat); a second frame at 500 ms gives false; 750 ms gives
            // true (250 ms is at least the 200 ms repeat gap); after release, false.
            Assert.Equal(new[] { false, false, true, false, true, false }, repeats);
        }
    }
}
