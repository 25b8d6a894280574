/*
 * A horizontal timeline ruler that shows a movable window of frames, FrameLeft to FrameRight,
 * across its width minus a SideOffset margin on each side. Magnification, SetMagnification, Zoom,
 * Pan and EnsureVisible each move that window. Each of them then rebuilds every child element
 * through GenerateRuler, which draws time labels, time ticks and per-frame ticks, and raises
 * TimelineChanged. Pointer input is turned into a frame index and reported through
 * NavigateToFrame. Zoom and pan changes are also reported to the analytics manager taken from IoC
 * in the constructor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Caliburn.Micro;
using UnityEngine;
using UnityEngine.UIElements;
using Sydenor.UI.Analytics;
using Sydenor.UI.Elements.Utils;
using SydenorLib.Utils.Threading;

namespace Sydenor.UI.Screens.Cutting.Widgets
{
    [UxmlElement]
    public partial class TimelineRuler : VisualElement
    {
        /// <summary>
        /// Each label is this many pixels wide and is centred on its mark, and marks closer than
        /// this are not labelled.
        /// </summary>
        const float TimeLabelReservedSpace = 75f;
        /// <summary>
        /// At full magnification one frame takes this many pixels, so
        /// MaxMagnificationFramesOnTimeline is the element width divided by it.
        /// </summary>
        const float TimeTickReservedSpace = 10f;
        /// <summary>
        /// Per-frame ticks are drawn only when one frame is at least this many pixels wide.
        /// </summary>
        const float FrameTickReservedSpace = 4f;
        /// <summary>
        /// SetDuration ignores any duration shorter than this.
        /// </summary>
        static TimeSpan MinDuration = TimeSpan.FromSeconds(10);
        /// <summary>
        /// This is the minimum pixel spacing between time ticks, given to FindMinSpan and
        /// GenerateMarksPositions.
        /// </summary>
        const int MaxMagnificationPixelsPerFrame = 10;
        /// <summary>
        /// Zoom out adds 10% of the visible frames. Zoom in removes 1/0.9 - 1, about 11%, so a
        /// 1000-frame window becomes 1100 or about 889.
        /// </summary>
        const float ZoomInRatio = 0.9f;
        /// <summary>
        /// The margin on each side: FrameLeft draws at x = 35 and FrameRight at width - 35.
        /// </summary>
        public const float SideOffset = 35f;
        TimeSpan duration;
        int frameCount;
        float magnification;
        readonly IUiAnalyticsManager analytics;

        /// <summary>
        /// Candidate mark intervals, from coarsest to finest. FindMinSpan scans them from the
        /// finest end, and GenerateMarksPositions uses the entry before the chosen one as the major
        /// interval.
        /// </summary>
        TimeSpan[] markSpans = new TimeSpan[]
        {
            TimeSpan.FromHours(1),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(1),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(1)
        };

        /// <summary>
        /// The visible window bounds are floats and can be fractional after zooming or panning.
        /// </summary>
        public float FrameLeft { get; private set; }
        public float FrameRight { get; private set; }
        /// <summary>
        /// The arguments are the frame and a preview flag: true on hover, false on press or drag,
        /// and (-1, true) when the pointer leaves.
        /// </summary>
        public event Action<int, bool> NavigateToFrame;
        public event Action TimelineChanged;

        [UxmlAttribute, Obsolete("For editor only, please use SetDuration function instead")]
        public double DurationSeconds
        {
            get => duration.TotalSeconds;
            // The frame count is derived at 60 frames per second, so 90 seconds gives 5400 frames.
            set => SetDuration(TimeSpan.FromSeconds(value), Mathf.RoundToInt((float)value) * 60);
        }

        public TimeSpan Duration => duration;
        public int FrameCount => frameCount;

        /// <summary>
        /// For a 1000-pixel-wide element this is 100 frames. It uses the full width, not the usable
        /// width.
        /// </summary>
        public int MaxMagnificationFramesOnTimeline => Mathf.CeilToInt(resolvedStyle.width / TimeTickReservedSpace);

        [UxmlAttribute, Range(0f, 1f)]
        public float Magnification
        {
            get => magnification;
            [Obsolete("For editor only, please use SetMagnification function instead")]
            set
            {
                // The raw value is compared before clamping, so an out-of-range value that clamps
                // to the current one still redraws.
                if (magnification == value)
                    return;

                magnification = Mathf.Clamp(value, 0f, 1f);
                // Before layout the width is NaN or zero, so the value is stored but the window is
                // not recomputed.
                if (!float.IsNormal(resolvedStyle.width) || resolvedStyle.width <= 0)
                    return;
                // Lerp runs from all frames at 0 to MaxMagnificationFramesOnTimeline at 1. With
                // 216000 frames, magnification 1 and width 1000, this gives 100 frames centred on
                // frame 108000, so the window is 107950 to 108049.
                var frames = Mathf.CeilToInt(Mathf.Lerp(frameCount, MaxMagnificationFramesOnTimeline, magnification));
                var center = frameCount / 2;
                FrameLeft = center - frames / 2;
                FrameRight = FrameLeft + frames - 1f;

                Debug.LogWarning($"magnification {magnification}, fr: {frameCount}, frL: {FrameLeft}, frR: {FrameRight}");

                GenerateRuler();
                TimelineChanged?.Invoke();
            }
        }

        public TimelineRuler()
        {
            AddToClassList("timeline-ruler");
            duration = TimeSpan.FromHours(1);
            // The default is one hour at 60 frames per second, which is 216000 frames.
            frameCount = Mathf.RoundToInt((float)duration.TotalSeconds) * 60;

            FrameLeft = 0;
            FrameRight = frameCount - 1;
            magnification = 1;

            this.AddManipulator(new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
            {
                OnDown = (pos) => PointerSelectedPosition(pos.x, false),
                OnLeave = () => NavigateToFrame?.Invoke(-1, true),
                OnHover = (pos) => PointerSelectedPosition(pos.x, true),
                OnDrag = (pos, delta) => PointerSelectedPosition(pos.x, false)
            });

            // Every pixel position depends on the width, so the ruler is rebuilt on each resize.
            RegisterCallback<GeometryChangedEvent>((_) => GenerateRuler());
            
            GenerateRuler();

            analytics = IoC.Get<IUiAnalyticsManager>();
        }

        public void SetDuration(TimeSpan duration, int frameCount)
        {
            // Too-short durations are dropped silently, and the frame count is not updated either.
            // Otherwise the window resets to the whole timeline, but the magnification field is
            // not reset and TimelineChanged is not raised.
            if (duration < MinDuration) return;
            this.duration = duration;
            this.frameCount = frameCount;
            FrameLeft = 0;
            FrameRight = frameCount - 1;

            GenerateRuler();
        }

        public bool IsFrameVisible(int frame) => frame >= FrameLeft && frame <= FrameRight;

        /// <summary>
        /// This is true only when the given range extends strictly past both visible edges.
        /// </summary>
        public bool IsAreaInsideVisible(int frameLeft, int frameRight) => frameLeft < FrameLeft && frameRight > FrameRight;

        public void EnsureVisible(int referenceFrame, bool playMode = false)
        {
            // A frame already inside the window leaves everything unchanged, with no redraw and no
            // event.
            if (referenceFrame >= FrameLeft && referenceFrame <= FrameRight) return;

            var visibleFrames = FrameRight - FrameLeft;
            // In play mode the frame is placed 10% from the left to show more of what follows.
            // With 1000 visible frames and frame 5000, that gives 4900 to 5900.
            var ratioPosition = playMode ? 0.1f : 0.5f;
            float l = referenceFrame - visibleFrames * ratioPosition;
            float r = l + visibleFrames;
            // A window pushed past either end is shifted back inside while keeping its width.
            if (l < 0f)
            {
                l = 0f;
                r = visibleFrames;
            }
            else if (r > frameCount - 1)
            {
                r = frameCount - 1;
                l = r - visibleFrames;
            }

            FrameLeft = l;
            FrameRight = r;

            GenerateRuler();
            TimelineChanged?.Invoke();
        }

        public void SetMagnification(float magnification, float referenceFrame)
        {
            magnification = Mathf.Clamp(magnification, 0, 1);
            // The comparison happens after clamping. When no width is available yet, the new
            // magnification is still stored but the window is left unchanged.
            if (this.magnification == magnification) return;
            this.magnification = magnification;
            if (!TryGetUsableWidth(1f, out var usableWidth)) return;

            // This is the new window width in frames, from the whole timeline at 0 to
            // MaxMagnificationFramesOnTimeline at 1.
            var minVisibleFrame = Mathf.Lerp(frameCount, MaxMagnificationFramesOnTimeline, magnification);
            float l;
            float r;
            // Outside of visible ranged - use middle point transformation
            if (referenceFrame < FrameLeft || referenceFrame > FrameRight)
            {
                l = referenceFrame - minVisibleFrame * .5f;
                r = l + minVisibleFrame;
            }
            else
            {
                // Position of reference within locally visible range
                var localPos = (referenceFrame - FrameLeft) / (FrameRight - FrameLeft);
                // Convert reference local position to global one and calculate visible range from reference point to both sides
                l = referenceFrame - minVisibleFrame * localPos;
                r = l + minVisibleFrame;
            }
            if (l < 0f)
            {
                l = 0f;
                r = minVisibleFrame;
            }
            else if (r > frameCount - 1)
            {
                r = frameCount - 1;
                l = r - minVisibleFrame;
            }

            FrameLeft = l;
            FrameRight = r;

            GenerateRuler();
            TimelineChanged?.Invoke();
            // Magnification is reported as a whole percentage, 0 to 100.
            analytics.SendTimelineZoomInteractionEventAsync(Mathf.RoundToInt(magnification * 100)).AsyncCall();
        }

        public void Zoom(float referenceFrame, bool zoomOut)
        {
            var visibleFrames = FrameRight - FrameLeft;

            // Zooming in stops once the window is within one frame of the maximum magnification.
            // Zooming out stops once the whole timeline is shown.
            if (!zoomOut && visibleFrames <= (MaxMagnificationFramesOnTimeline + 1)) return;
            if (zoomOut && FrameLeft == 0 && FrameRight == frameCount - 1) return;

            var zoomInRatio = 1 / ZoomInRatio;

            var deltaFrames = (zoomOut ? visibleFrames * ZoomInRatio : visibleFrames * zoomInRatio) - visibleFrames;


            // Clamping keeps sectionRatio in 0..1, so the reference frame holds its screen
            // position while each edge moves by its share of deltaFrames.
            referenceFrame = Mathf.Clamp(referenceFrame, FrameLeft, FrameRight);
            var sectionRatio = (referenceFrame - FrameLeft) / (FrameRight - FrameLeft);
            float l = FrameLeft + (deltaFrames * sectionRatio);
            float r = FrameRight - (deltaFrames * (1 - sectionRatio));


            FrameLeft = Mathf.Clamp(l, 0f, frameCount - 1);
            FrameRight = Mathf.Clamp(r, 0f, frameCount - 1);

            // When zooming in has made the window narrower than the minimum, it is widened back to
            // MaxMagnificationFramesOnTimeline. The extra frames are split by sectionRatio, and
            // any share blocked by a timeline end moves to the other side.
            if (r - l < MaxMagnificationFramesOnTimeline)
            {
                var deltaFramesVisible = MaxMagnificationFramesOnTimeline - (FrameRight - FrameLeft);

                var l_part = deltaFramesVisible * sectionRatio;
                var r_part = deltaFramesVisible - l_part;

                if (FrameLeft - l_part < 0)
                {
                    l_part = FrameLeft;
                    r_part = deltaFramesVisible - l_part;
                }
                else if (FrameRight + r_part > frameCount - 1)
                {
                    r_part = frameCount - FrameRight - 1;
                    l_part = deltaFramesVisible - r_part;
                }

                FrameLeft = Mathf.Clamp(FrameLeft - l_part, 0f, frameCount - 1);
                FrameRight = Mathf.Clamp(FrameRight + r_part, 0f, frameCount - 1);
            }

            // Magnification is recomputed from the resulting window. With 216000 frames and a
            // maximum of 100, a window of 108050 frames gives about 0.5.
            magnification = Mathf.InverseLerp(frameCount, MaxMagnificationFramesOnTimeline, FrameRight - FrameLeft);
            
            GenerateRuler();
            TimelineChanged?.Invoke();
            analytics.SendTimelineZoomInteractionEventAsync(Mathf.RoundToInt(magnification * 100)).AsyncCall();
        }

        public void Pan(float deltaPx)
        {
            if (!TryGetUsableWidth(1f, out var usableWidth)) return;

            var oneFrameWidth = OneFramePixelWidth(usableWidth);

            // Dragging right, a positive deltaPx, moves the window to earlier frames. At 2 pixels
            // per frame, 20 pixels moves it 10 frames back, and the clamp keeps both edges within
            // 0 to frameCount - 1.
            var deltaFrames = Mathf.Clamp(-deltaPx / oneFrameWidth, -FrameLeft, frameCount - FrameRight - 1);
            if (deltaFrames == 0) return;
            FrameLeft += deltaFrames;
            FrameRight += deltaFrames;

            GenerateRuler();
            TimelineChanged?.Invoke();
            analytics.SendTimelinePanInteractionEventAsync().AsyncCall();
        }

        public int FrameFromLocalPosition(float localXPos)
        {
            // Positions in the side margins snap to the first or last whole frame inside the
            // window.
            if (localXPos < SideOffset) return Mathf.CeilToInt(FrameLeft);
            if (localXPos > resolvedStyle.width - SideOffset) return Mathf.FloorToInt(FrameRight);

            if (!TryGetUsableWidth(1f, out var usableWidth)) return Mathf.CeilToInt(FrameLeft);

            var oneFrameWidth = OneFramePixelWidth(usableWidth);
            // With FrameLeft 100 and one pixel per frame, x = 45 gives 100 + 10 = frame 110.
            var framePosition = FrameLeft + (localXPos - SideOffset) / oneFrameWidth;

            return Mathf.RoundToInt(framePosition);
        }

        public float LocalPositionFromFrame(long frame)
        {
            var totalWidth = resolvedStyle.width;
            // Before layout there is no usable width, so the middle of the element is returned.
            if (!TryGetUsableWidth(1f, out var usableWidth)) return totalWidth / 2f;

            // Frames outside the window are pinned to the margin edges.
            if (frame <= FrameLeft)
                return SideOffset;
            if (frame >= FrameRight)
                return totalWidth - SideOffset;

            var oneFrameWidth = OneFramePixelWidth(usableWidth);
            float localPos = (frame - FrameLeft) * oneFrameWidth + SideOffset;
            return localPos;
        }

        public TimeSpan TimeFromFrame(long frame)
        {
            // The mapping is linear, and the last frame maps to the full duration. With one hour
            // over 216000 frames, frame 60 is one second.
            if (frame <= 0) return TimeSpan.Zero;
            if (frame >= frameCount - 1) return duration;

            return (duration / frameCount) * frame;
        }

        void GenerateRuler()
        {
            // Clear removes every child, so anything else added to this element would also be
            // removed on each rebuild.
            Clear();
            if (!float.IsNormal(resolvedStyle.width) || resolvedStyle.width <= 0)
                return;
            // Children are added in this order, so frame ticks are drawn over time ticks and time
            // ticks over labels.
            GenerateLabels();
            GenerateTicks();
            GenerateFrameTicks();
        }

        void GenerateTicks()
        {
            // Each layer has its own minimum usable width: 20 pixels for ticks and 150 for labels.
            if (!TryGetUsableWidth(20f, out var usableWidth)) return;

            var start = TimeFromFrame(Mathf.CeilToInt(FrameLeft));
            var end = TimeFromFrame(Mathf.FloorToInt(FrameRight));

            // pixelDuration is the time covered by one pixel. For 60 seconds over 600 pixels it is
            // 0.1 seconds, so FindMinSpan skips 1 second (10 pixels, not more than 10) and picks 5
            // seconds (50 pixels).
            var pixelDuration = (end - start) / usableWidth;
            var minSpan = FindMinSpan(pixelDuration, MaxMagnificationPixelsPerFrame);

            var markSpans = GenerateMarksPositions(minSpan, pixelDuration, MaxMagnificationPixelsPerFrame, usableWidth);
            foreach (var span in markSpans)
            {
                // Item3 is the level: 0 for a major mark and 1 for a minor one.
                var tick = CreateTick(span.Item3);
                tick.style.left = span.Item2 + SideOffset;

                Add(tick);
            }
        }

        void GenerateFrameTicks()
        {
            if (!TryGetUsableWidth(20f, out var usableWidth)) return;

            var oneFrameWidth = OneFramePixelWidth(usableWidth);
            // When zoomed out, frames are too narrow for their own ticks, so none are drawn.
            if (oneFrameWidth < FrameTickReservedSpace) return;

            var start = Mathf.CeilToInt(FrameLeft);
            var end = Mathf.FloorToInt(FrameRight);

            // Drawing starts at the first whole frame in the window and steps one frame width at a
            // time.
            float posX = LocalPositionFromFrame(start);
            for (int i = start; i <= end; ++i)
            {
                var tick = CreateFrameTick(i);
                tick.style.left = posX;
                posX += oneFrameWidth;

                Add(tick);
            }
        }

        void GenerateLabels()
        {
            if (!TryGetUsableWidth(150f, out var usableWidth)) return;

            var start = TimeFromFrame(Mathf.CeilToInt(FrameLeft));
            var end = TimeFromFrame(Mathf.FloorToInt(FrameRight));

            var pixelDuration = (end - start) / usableWidth;
            // For labels, the spacing must exceed 75 pixels, so at 0.1 seconds per pixel the
            // 10-second span (100 pixels) is chosen.
            var minSpan = FindMinSpan(pixelDuration, (int)TimeLabelReservedSpace);

            var markSpans = GenerateMarksPositions(minSpan, pixelDuration, (int)TimeLabelReservedSpace, usableWidth);
            foreach (var span in markSpans)
            {
                var (time, posX, _) = span;
                var label = CreateLabel(time);
                label.style.left = posX + SideOffset - TimeLabelReservedSpace * .5f;
                Add(label);
            }
        }

        TimeSpan FindMinSpan(TimeSpan pixelDuration, int reservedSpace)
        {
            // The scan runs from 1 second upward, and the first span wider than reservedSpace
            // pixels wins. If none fits, one hour is used.
            foreach (var span in markSpans.Reverse())
            {
                var framesWide = (float)(span.TotalSeconds / pixelDuration.TotalSeconds);
                if (framesWide > reservedSpace) return span;
            }
            return markSpans[0];
        }

        float GetSpanWidth(TimeSpan span, TimeSpan pixelDuration)
        {
            return (float)(span.TotalSeconds / pixelDuration.TotalSeconds);
        }

        List<(TimeSpan, float, int)> GenerateMarksPositions(TimeSpan span, TimeSpan pixelDuration, int reservedSpace, float usableWidth)
        {
            // Non-positive inputs produce an empty list, and FindFirstAlignedMark assumes a span
            // of at least one second.
            if (span <= TimeSpan.Zero || pixelDuration <= TimeSpan.Zero || usableWidth <= 0f) return new();
            // Each entry holds whole seconds, time, x within the usable area, and level, and all
            // marks start at level 0.
            var marks = new List<(int, TimeSpan, float, int)>();
            var spanWidth = GetSpanWidth(span, pixelDuration);

            var seconds = Math.Max(1, Mathf.RoundToInt((float)span.TotalSeconds));

            (int sec, float posX) = FindFirstAlignedMark(span, usableWidth);

            var cur = TimeSpan.FromSeconds(sec);
            var end = TimeFromFrame(Mathf.FloorToInt(FrameRight));
            while (cur <= end)
            {
                marks.Add((sec, cur, posX, 0));
                sec += seconds;
                cur += span;
                posX += spanWidth;
            }

            if (marks.Count == 0) return new();

            // If we don't fill all and we are on the end of timeline, add mark of the end
            if (marks[^1].Item2 < duration && Math.Abs(FrameRight - frameCount) < 0.01f)
            {
                // The end mark sits at the last usable pixel. The mark before it is dropped when
                // it is closer than reservedSpace, so the two do not overlap.
                marks.Add((0, duration, usableWidth - 1, 0));
                if (marks.Count >= 2 && marks[^1].Item3 - marks[^2].Item3 < reservedSpace)
                    marks.RemoveAt(marks.Count - 2);
            }

            // The next coarser span becomes the major interval. At index 0, the one-hour span,
            // every mark stays at level 0.
            var spanIdx = Array.IndexOf(markSpans, span);
            if (spanIdx <= 0) return marks.Select(x => (x.Item2, x.Item3, x.Item4)).ToList();

            var mainSpan = markSpans[spanIdx - 1];

            if (marks.Count < 2) return marks.Select(x => (x.Item2, x.Item3, x.Item4)).ToList();
            var visibleSeconds = marks[^1].Item1 - marks[0].Item1;
            // Major and minor levels are assigned only when the visible seconds cover at least two
            // major intervals.
            if (mainSpan.TotalSeconds > visibleSeconds / 2d) return marks.Select(x => (x.Item2, x.Item3, x.Item4)).ToList();

            var mainSec = Math.Max(1, Mathf.RoundToInt((float)mainSpan.TotalSeconds));

            for (int i = 0; i < marks.Count; ++i)
            {
                var x = marks[i];
                // With 5-second marks from 0 to 60, the major interval is 10 seconds, so marks on
                // multiples of 10 become level 0 and the rest level 1.
                var level = x.Item1 % mainSec == 0 ? 0 : 1;
                marks[i] = (x.Item1, x.Item2, x.Item3, level);
            }

            return marks.Select(x => (x.Item2, x.Item3, x.Item4)).ToList();
        }

        (int, float) FindFirstAlignedMark(TimeSpan span, float usableWidth)
        {
            var firstVisibleTime = TimeFromFrame(Mathf.CeilToInt(FrameLeft));
            var seconds = Mathf.RoundToInt((float)span.TotalSeconds);
            // The first visible time is rounded up to a multiple of the span, so with 47 seconds
            // and a 10-second span the first mark is at 50.
            int firstMark = Mathf.CeilToInt((float)firstVisibleTime.TotalSeconds / seconds) * seconds;


            var framesPerSecond = frameCount / (float)duration.TotalSeconds;
            var markVisibleFrames = framesPerSecond * firstMark;

            var pixelsPerFrame = OneFramePixelWidth(usableWidth);
            var centerInFrames = markVisibleFrames - FrameLeft;
            // The offset is measured from the left edge of the usable area and rounded to whole
            // pixels.
            var centerInPixels = Mathf.RoundToInt(centerInFrames * pixelsPerFrame);

            return (firstMark, centerInPixels);
        }

        bool TryGetUsableWidth(float acceptedMinimum, out float usableWidth)
        {
            // Before layout the width is NaN, which makes the IsNormal check fail.
            usableWidth = resolvedStyle.width - (SideOffset * 2);
            return float.IsNormal(usableWidth) && usableWidth >= acceptedMinimum;
        }

        float OneFramePixelWidth(float usableWidth)
        {
            // The usable width is divided by the window width in frames.
            return usableWidth / (FrameRight - FrameLeft);
        }

        Label CreateLabel(TimeSpan time)
        {
            var label = new Label()
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    width = TimeLabelReservedSpace,
                    unityTextAlign = TextAnchor.MiddleCenter,
                    position = Position.Absolute,
                    top = 4f
                }
            };
            // The hh component excludes whole days, so the text shows hours, minutes and seconds
            // within a day.
            label.text = time.ToString("hh\\:mm\\:ss");
            label.AddToClassList("timeline-ruler__label");
            label.AddToClassList("regular12");
            label.AddToClassList("subtle");
            return label;
        }

        VisualElement CreateTick(int level)
        {
            var tick = new VisualElement();
            tick.AddToClassList("timeline-ruler__tick");
            tick.pickingMode = PickingMode.Ignore;
            tick.style.width = 1;
            // Major ticks are 8 pixels from top 24 and minor ticks 4 pixels from top 28, so both
            // end at 32.
            tick.style.height = level == 0 ? 8 : 4;
            tick.style.position = Position.Absolute;
            tick.style.top = level == 0 ? 24f : 28f;
            return tick;
        }

        VisualElement CreateFrameTick(int i)
        {
            var tick = new VisualElement();
            tick.AddToClassList("timeline-ruler__frame_tick");
            tick.pickingMode = PickingMode.Ignore;
            tick.style.width = 1;
            // Frame ticks are 2 pixels high from top 30, so they also end at 32, along the same
            // baseline as the time ticks.
            tick.style.height = 2;
            tick.style.position = Position.Absolute;
            tick.style.top = 30f;
            return tick;
        }

        /// <summary>
        /// The pointer x is converted with FrameFromLocalPosition, so margin positions report the
        /// window edge frames.
        /// </summary>
        void PointerSelectedPosition(float localXPos, bool preview) => NavigateToFrame?.Invoke(FrameFromLocalPosition(localXPos), preview);
    }
}
