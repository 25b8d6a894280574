/*
 * Draws a semi-transparent debug strip at the top centre of the screen showing frame rate, three
 * memory figures and the current video frame, and attaches a DebugBarGraph that plots the same
 * values. Update adds the shared FpsCounter's reading every frame. Every UpdateRate frames it
 * turns the sum into Fps and samples memory into Ram, and OnGUI only displays these stored values.
 * F3 steps a counter that hides the bar on every third state.
 */
using System;
using SydenorLib.UI.Performance;
using UnityEngine;
using UnityEngine.Profiling;
using Sydenor.UI.Player;
using Sydenor.Backend.AR.Controller;

namespace Sydenor.UI.DebugBar
{
    public class DebugBar : MonoBehaviour
    {
        public const float Height = 30;
        public const float Width = 600;

        private GUIStyle backgroundStyle;
        private GUIStyle labelStyle;
        
        private int frameCounter;
        /// <summary>
        /// Reading this property increments frameCounter, so it must be read once per frame. It is
        /// true on the first read and then on every UpdateRate-th read.
        /// </summary>
        private bool SkipFrame => frameCounter++ % UpdateRate == 0;

        [SerializeField, Range(1, 60)] public int UpdateRate = 5;

        /// <summary>
        /// Reserved, allocated and graphics-driver memory in bytes as read from the Profiler, with
        /// -1 for any figure that could not be read. DebugBarGraph reads these values too.
        /// </summary>
        public (long r, long a, long g) Ram { get; set; }
        public double Fps { get; private set; }

        /// <summary>
        /// Starts at 1, so the bar is shown. F3 increments it, and the bar hides whenever it is a
        /// multiple of 3: states 1, 2, 3 give shown, shown, hidden.
        /// </summary>
        private int isDebugBarVisible = 1;

        private Backend.AR.Controller.ARScenePositionController positionController;
        /// <summary>
        /// Looked up lazily and cached once found; while no controller exists, every access
        /// searches the scene again.
        /// </summary>
        private Backend.AR.Controller.ARScenePositionController PositionController =>
                positionController ??= UnityEngine.Object.FindFirstObjectByType<Backend.AR.Controller.ARScenePositionController>();

        void Start()
        {
            counter = FpsCounter.SharedInstance;
            backgroundStyle = CreateBackgroundStyle();

            labelStyle = new GUIStyle
            {
                fontSize = 14,
                normal = { textColor = Color.white },
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(10, 10, 5, 5),
            };

            // DebugBarGraph requires a DebugBar on the same object, so it is added here beside
            // this one.
            gameObject.AddComponent<DebugBarGraph>();
        }

        private FpsCounter counter;

        private double avgFpsCounter;

        void Update()
        {
            if (KeyboardControl)
            {
                isDebugBarVisible++;
            }

            avgFpsCounter += counter.Fps;

            if (SkipFrame)
            {
                // Fps is the accumulated sum divided by UpdateRate, plus 1: five readings of 60
                // summing to 300 give 61.
                Fps = avgFpsCounter / UpdateRate + 1;
                avgFpsCounter = 0;

                Ram = GetRam();
            }
        }

        private void OnGUI()
        {
            if (isDebugBarVisible % 3 < 1)
            {
                return;
            }

            GUILayout.BeginArea(new Rect((Screen.width - Width) / 2, 0, Width, Height), backgroundStyle);

            GUILayout.BeginHorizontal();

            // An empty label one bar-height wide acts as left padding.
            GUILayout.Label("", labelStyle, GUILayout.Width(Height));
            GUILayout.Label($"FPS: {Fps:0.}", labelStyle, GUILayout.Width(Width / 4 - 7.5f));
            GUILayout.Label("A: " + FormatRam(Ram.a), labelStyle, GUILayout.Width(Width / 4 - 7.5f));
            GUILayout.Label("R: " + FormatRam(Ram.r), labelStyle, GUILayout.Width(Width / 4 - 7.5f));
            GUILayout.Label("G: " + FormatRam(Ram.g), labelStyle, GUILayout.Width(Width / 4 - 7.5f));

            // Shows the AR controller's frame when one exists, otherwise the playback controller's
            // rounded frame.
            if (PositionController != null)
            {
                GUILayout.Label($"VF: {PositionController.CurrentFrame:F}", labelStyle, GUILayout.Width(Width / 4 - 7.5f));
            }
            else
            {
                GUILayout.Label($"VF: {PlaybackController.Instance.CurrentRoundedFrame:F}", labelStyle, GUILayout.Width(Width / 4 - 7.5f));
            }

            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }

        public static bool KeyboardControl => Input.GetKeyDown(KeyCode.F3);

        public static GUIStyle CreateBackgroundStyle()
        {
            return new GUIStyle
            {
                normal =
                {
                    background = MakeTex(2, 2, new Color(0.1f, 0.1f, 0.1f, 0.5f))
                }
            };
        }

        /// <summary>
        /// Fills every pixel with col, then calls Apply so the pixel data is uploaded and the
        /// texture can be drawn.
        /// </summary>
        private static Texture2D MakeTex(int width, int height, Color col)
        {
            var pix = new Color[width * height];
            for (var i = 0; i < pix.Length; i++)
            {
                pix[i] = col;
            }

            var result = new Texture2D(width, height);
            result.SetPixels(pix);
            result.Apply();
            return result;
        }

        /// <summary>
        /// Each reading is wrapped separately, so one failing Profiler call leaves the others
        /// intact, with -1 as the unavailable marker. Graphics-driver memory is only queried in
        /// debug builds.
        /// </summary>
        private static (long r, long a, long g) GetRam()
        {
            long r;
            try
            {
                r = Profiler.GetTotalReservedMemoryLong();
            }
            catch (Exception)
            {
                r = -1;
            }

            long a;
            try
            {
                a = Profiler.GetTotalAllocatedMemoryLong();
            }
            catch (Exception)
            {
                a = -1;
            }

            long g;
            try
            {
                g = Debug.isDebugBuild ? Profiler.GetAllocatedMemoryForGraphicsDriver() : -1;
            }
            catch (Exception)
            {
                g = -1;
            }

            return (r, a, g);
        }

        private string FormatRam(long value)
        {
            // Any negative value, such as the -1 marker, displays as n/a.
            if (value <= -1)
            {
                return "n/a";
            }

            return Sydenor.Utils.Units.FormatMemory(value);
        }
    }
}
