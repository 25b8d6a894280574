/*
 * Plots rolling histories of the frame rate and the three memory figures from the sibling DebugBar
 * as two stacked panels below the bar. Update samples DebugBar's Fps and Ram once every UpdateRate
 * frames and keeps at most one value per pixel of graph width. OnGUI draws each history as
 * one-pixel segments scaled to its panel. The panels appear only when the F3 counter is 2 modulo
 * 3, so bar alone, bar plus graphs, and nothing cycle in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sydenor.UI.DebugBar
{
    [RequireComponent(typeof(DebugBar))]
    public class DebugBarGraph : MonoBehaviour
    {
        // fps:
        // Min: 10, Default: 60, Max: 200
        [SerializeField, Range(10, 200)] private float FPSMax = 60;
        /// <summary>
        /// One entry per sample, oldest first, capped at GraphWidth entries.
        /// </summary>
        private readonly List<float> fpsHistory = new List<float>();

        //ram:
        // Default: 5000
        [SerializeField, Range(100, 30000)] private float MemoryMax = 5000;
        [SerializeField] private bool UseLog;
        private readonly List<float> memoryHistoryReserved = new List<float>();
        private readonly List<float> memoryHistoryAllocated = new List<float>();
        private readonly List<float> memoryHistoryGpu = new List<float>();


        private const float TopMargin = 31f;
        private const float Gap = 1;
        private const float GraphWidth = DebugBar.Width;
        private const float FpsGraphHeight = 40;
        private const float MemoryGraphHeight = 100;
        private GUIStyle graphBackgroundStyle;

        private float FPS => (float)debugBar.Fps;

        private int frameCounter;
        /// <summary>
        /// Uses its own counter with the bar's UpdateRate, so it samples at the same rate without
        /// sharing DebugBar's counter. Reading it increments the counter.
        /// </summary>
        private bool SkipFrame => frameCounter++ % debugBar.UpdateRate == 0;
        private DebugBar debugBar;
        private GUIStyle labelStyle;

        void Start()
        {
            graphBackgroundStyle = DebugBar.CreateBackgroundStyle();
            debugBar = GetComponent<DebugBar>();
            labelStyle = new GUIStyle
            {
                fontSize = 10,
                normal = { textColor = new Color(1f, 1f, 1f, 0.7f) },
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(5, 10, 3, 5)
            };
        }

        /// <summary>
        /// Separate from DebugBar's counter, but it starts at the same value and advances on the
        /// same key.
        /// </summary>
        private int isDebugBarVisible = 1;

        void Update()
        {
            if (DebugBar.KeyboardControl)
            {
                isDebugBarVisible++;
            }

            if (!SkipFrame)
            {
                return;
            }

            AddToHistory(fpsHistory, FPS, ref FPSMax);
            // Ram values are longs converted to float, and -1 markers are recorded like any other
            // value.
            AddToHistory(memoryHistoryReserved, debugBar.Ram.r, ref MemoryMax);
            AddToHistory(memoryHistoryAllocated, debugBar.Ram.a, ref MemoryMax);
            AddToHistory(memoryHistoryGpu, debugBar.Ram.g, ref MemoryMax);
        }

        private void OnGUI()
        {
            if (isDebugBarVisible % 3 != 2)
            {
                return;
            }

            var left = (Screen.width - GraphWidth) / 2;

            {
                GUILayout.BeginArea(new Rect(left, TopMargin, GraphWidth, FpsGraphHeight), graphBackgroundStyle);

                GUILayout.Label("FPS", labelStyle);
                DrawGraph(fpsHistory, Color.yellow, FpsGraphHeight, max: FPSMax);

                GUILayout.EndArea();
            }

            {
                // Placed one Gap below the FPS panel: y = 31 + 40 + 1 = 72.
                GUILayout.BeginArea(new Rect(left, TopMargin + FpsGraphHeight + Gap, GraphWidth, MemoryGraphHeight),
                    graphBackgroundStyle);

                GUILayout.Label("Memory", labelStyle);

                // Memory series are drawn without a fixed max, so each one scales to its own
                // smallest and largest values.
                DrawGraph(memoryHistoryReserved, Color.red, MemoryGraphHeight, UseLog);
                DrawGraph(memoryHistoryAllocated, Color.green, MemoryGraphHeight, UseLog);
                DrawGraph(memoryHistoryGpu, Color.blue, MemoryGraphHeight, UseLog);
                GUILayout.EndArea();
            }
        }

        private static void AddToHistory(List<float> history, float value, ref float max)
        {
            // Removing the oldest entry first keeps the list at 600 entries, one per pixel column.
            if (history.Count >= GraphWidth)
            {
                history.RemoveAt(0);
            }

            history.Add(value);

            // The cap only grows: with max 60, a value of 80 sets it to 88, and later lower values
            // leave it there.
            if (value > max)
            {
                max = value * 1.1f;
            }
        }

        private static void DrawGraph(
            IReadOnlyList<float> history,
            Color color,
            float height,
            bool useLogScale = false,
            float? max = null)
        {
            if (history.Count < 2)
            {
                return;
            }

            // With a fixed max the range is 0 to max. Otherwise it runs from 10% below the
            // smallest value to 10% above the largest.
            var minValue = max.HasValue ? 0 : Mathf.Min(history.ToArray()) * 0.9f;
            var maxValue = max ?? Mathf.Max(history.ToArray()) * 1.1f;

            // An empty range would divide by zero in the scaling below.
            if (Mathf.Approximately(maxValue, minValue))
            {
                return;
            }

            for (var i = 1; i < history.Count; i++)
            {
                var x1 = i - 1;
                var x2 = i;

                // GUI y grows downward, so the scaled value is subtracted from height to draw
                // larger values higher, then clamped into the panel. Linear example: 30 fps with
                // max 60 and height 40 gives 40 - 30/60*40 = 20. The log branch adds 1 before
                // Log10 so the minimum maps to 0 rather than negative infinity.
                var y1 = useLogScale
                    ? Mathf.Clamp(height - Mathf.Log10(history[i - 1] - minValue + 1) /
                        Mathf.Log10(maxValue - minValue + 1) * height, 0,
                        height)
                    : Mathf.Clamp(height - (history[i - 1] - minValue) / (maxValue - minValue) * height, 0, height);

                var y2 = useLogScale
                    ? Mathf.Clamp(height - Mathf.Log10(history[i] - minValue + 1) /
                        Mathf.Log10(maxValue - minValue + 1) * height, 0,
                        height)
                    : Mathf.Clamp(height - (history[i] - minValue) / (maxValue - minValue) * height, 0, height);

                DrawLine(x1, y1, x2, y2, color);
            }
        }

        private static void DrawLine(float x1, float y1, float x2, float y2, Color color)
        {
            // Saves and restores GUI.color so the tint does not carry into later GUI calls.
            var oldColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(x1, y1, x2 - x1, 1), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }
    }
}
