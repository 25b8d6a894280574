/*
 * Draws a distance ruler for a timeline in metres, showing the window from DistanceLeft to
 * DistanceRight out of the total Distance across the element width minus SideOffset on each side.
 * Zoom, Pan, SetMagnification and EnsureVisible move that window, redraw labels and ticks through
 * GenerateRuler, and raise TimelineChanged. Pointer input is converted from pixels to metres and
 * raised as NavigateToDistance. The window, total and magnification are mirrored into static
 * fields, so an instance constructed later starts from the last values any instance set.
 * StartOffset shifts only the numbers drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using SydenorLib.Utils.Threading;
using Sydenor.UI.Analytics;
using Sydenor.UI.Elements.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.Timeline
{
	[UxmlElement]
	public partial class TimelineDistanceRuler : VisualElement
	{
		/// <summary>
		/// Each label is this wide and centred on its mark; it is also the minimum pixel gap
		/// between labels.
		/// </summary>
		private const float DistanceLabelReservedSpace = 75f;
		/// <summary>
		/// Minimum pixel gap between metre ticks.
		/// </summary>
		private const float TickReservedSpace = 10f;
		private const float SubMetreTickReservedSpace = 10f;
		/// <summary>
		/// Together with the total width, this sets how many metres are shown at full
		/// magnification: width 800 gives ceil(800 / 200) = 4 metres.
		/// </summary>
		private const int MaxMagnificationPixelsPerMetre = 200;
		/// <summary>
		/// Each zoom-out step widens the view by 10%; each zoom-in step narrows it by dividing by
		/// this value.
		/// </summary>
		private const float ZoomInRatio = 0.9f;

		public const float SideOffset = 35f;

		/// <summary>
		/// Arguments are the distance in metres and whether it is only a hover preview; leaving the
		/// element sends -1 with preview true.
		/// </summary>
		public event Action<float, bool> NavigateToDistance;
		public event Action TimelineChanged;
		public event Action RulerGeometryChanged;

		/// <summary>
		/// Candidate mark spacings in metres, largest first; FindMinSpan searches them smallest
		/// first.
		/// </summary>
		private readonly int[] markDistanceSpans = { 10_000, 5_000, 1_000, 500, 100, 50, 10, 5, 1 };

		private float distanceValue;
		[UxmlAttribute]
		[Obsolete("For editor only, please use SetDistance function instead")]
		public float DistanceMetres
		{
			get => Distance;
			set => SetDistance(value);
		}

		private float magnification;

		public int MaxMagnificationMetresOnTimeline => Mathf.CeilToInt(resolvedStyle.width / MaxMagnificationPixelsPerMetre);
		[UxmlAttribute]
		[Range(0f, 1f)]
		public float Magnification
		{
			get => magnification;
			[Obsolete("For editor only, please use SetMagnification function instead")]
			set
			{
				// The first assignment after construction is dropped, which keeps the
				// magnification restored from the static cache.
				if (ignoreDeserializationLoadValue)
				{
					ignoreDeserializationLoadValue = false;
					return;
				}

				if (magnification == value) return;
				magnification = Mathf.Clamp(value, 0f, 1f);
				magnificationCached = magnification;

				if (!float.IsNormal(resolvedStyle.width) || resolvedStyle.width <= 0f) return;
				// Example: Distance 1000, 4 metres at full zoom and magnification 0.5 give a 502 m
				// view centred on the middle of the whole timeline, 249 to 751.
				float newDistance = Mathf.Lerp(Distance, MaxMagnificationMetresOnTimeline, magnification);
				var middle = Distance / 2f;
				DistanceLeft = middle - newDistance / 2f;
				DistanceRight = DistanceLeft + newDistance;

				GenerateRuler();
				TimelineChanged?.Invoke();
			}
		}

		private float distanceLeftValue;
		public float DistanceLeft
		{
			get => distanceLeftValue;
			set
			{
				distanceLeftValue = value;
				distanceLeftCached = value;
			}
		}

		private float distanceRightValue;
		public float DistanceRight
		{
			get => distanceRightValue;
			set
			{
				distanceRightValue = value;
				distanceRightCached = value;
			}
		}

		public float Distance
		{
			get => distanceValue;
			set
			{
				distanceValue = value;
				distanceCached = value;
			}
		}

		private float startOffset;
		public float StartOffset => startOffset;
		private float DisplayDistanceLeft => DistanceLeft - StartOffset;
		private float DisplayDistanceRight => DistanceRight - StartOffset;
		private float DisplayDistance => Distance - StartOffset;

		/// <summary>
		/// Static, so shared by every instance.
		/// </summary>
		private static float distanceLeftCached;
		private static float distanceRightCached;
		private static float magnificationCached;
		private static float distanceCached;

		private bool ignoreDeserializationLoadValue;
		private readonly IUiAnalyticsManager analytics;

		/// <summary>
		/// These use exact equality, which holds after SetDistance or a clamp to the boundary.
		/// </summary>
		public bool StartVisible => DistanceLeft == 0;
		public bool EndVisible => DistanceRight == Distance;

		public TimelineDistanceRuler()
		{
			AddToClassList("timeline-ruler");

			Distance = distanceCached;
			DistanceLeft = distanceLeftCached;
			// A cached right edge of 0 or below means nothing was cached, so the whole distance is
			// shown.
			DistanceRight = distanceRightCached > 0 ? distanceRightCached : Distance;
			magnification = magnificationCached;

			ignoreDeserializationLoadValue = true;

			this.AddManipulator(new BaseCapturingPointerManipulator(MouseButton.LeftMouse)
			{
				OnDown = pos => PointerSelectedPosition(pos.x, false),
				OnLeave = () => NavigateToDistance?.Invoke(-1f, true),
				OnHover = pos => PointerSelectedPosition(pos.x, true),
				OnDrag = (pos, deltaPos) => PointerSelectedPosition(pos.x, false),
			});

			// All positions depend on resolvedStyle.width, so each layout change redraws the
			// ruler.
			RegisterCallback<GeometryChangedEvent>(_ =>
			{
				GenerateRuler();
				RulerGeometryChanged?.Invoke();
			});

			// Before layout the width is not usable, and GenerateRuler stops after clearing.
			GenerateRuler();
			analytics = IoC.Get<IUiAnalyticsManager>();
		}

		public void SetDistance(float distanceInMetres)
		{
			// Non-positive or unchanged values are ignored; otherwise the view resets to the full
			// length, but the magnification field is left as it is.
			if (Distance == distanceInMetres || distanceInMetres <= 0f) return;

			Distance = distanceInMetres;
			DistanceLeft = 0f;
			DistanceRight = distanceInMetres;

			GenerateRuler();
		}

		/// <summary>
		/// The offset is subtracted only from the drawn numbers; the window and navigation keep
		/// using raw distances.
		/// </summary>
		public void SetStartOffset(float startOffset)
		{
			if (this.startOffset == startOffset) return;

			this.startOffset = startOffset;
			GenerateRuler();
		}

		public bool IsDistanceVisible(float distanceInMetres) =>
			distanceInMetres >= DistanceLeft && distanceInMetres <= DistanceRight;

		public bool IsLeftOffscreen(float distanceInMetres) => distanceInMetres < DistanceLeft;
		public bool IsRightOffscreen(float distanceInMetres) => distanceInMetres > DistanceRight;

		public void EnsureVisible(float distanceInMetres, bool playMode = false)
		{
			if (IsDistanceVisible(distanceInMetres)) return;

			float length = DistanceRight - DistanceLeft;
			// In play mode the target sits 10% in from the left edge, otherwise centred: a 100 m
			// view with target 500 becomes 490 to 590 in play mode.
			float fraction = playMode ? 0.1f : 0.5f;

			float newStart = distanceInMetres - length * fraction;
			float newEnd = newStart + length;

			// A view pushed past either end is moved back inside while keeping its length.
			if (newStart < 0f)
			{
				newStart = 0f;
				newEnd = length;
			}
			else if (newEnd > Distance)
			{
				newEnd = Distance;
				newStart = newEnd - length;
			}

			DistanceLeft = newStart;
			DistanceRight = newEnd;

			GenerateRuler();
			TimelineChanged?.Invoke();
		}

		public void SetMagnification(float magnification, float referenceDistanceInMetres)
		{
			magnification = Mathf.Clamp(magnification, 0f, 1f);
			if (this.magnification == magnification) return;

			this.magnification = magnification;
			magnificationCached = magnification;

			// Without a usable width, the magnification is stored but the view is not moved.
			if (!TryGetUsableWidth(acceptedMinimum: 1f, out _)) return;

			var newDistance = Mathf.Lerp(Distance, MaxMagnificationMetresOnTimeline, magnification);

			float left, right;
			// A reference outside the view centres the new view on it; one inside keeps its
			// on-screen fraction. Example: view 200 to 400, reference 250, new length 100 gives
			// ratio 0.25 and a view of 225 to 325.
			if (referenceDistanceInMetres < DistanceLeft || referenceDistanceInMetres > DistanceRight)
			{
				left = referenceDistanceInMetres - newDistance * 0.5f;
				right = left + newDistance;
			}
			else
			{
				float ratio = (referenceDistanceInMetres - DistanceLeft) / (DistanceRight - DistanceLeft);
				left = referenceDistanceInMetres - newDistance * ratio;
				right = left + newDistance;
			}
			
			if (left < 0f)
			{
				left = 0f;
				right = newDistance;
			}
			else if (right > Distance)
			{
				right = Distance;
				left = right - newDistance;
			}

			DistanceLeft = left;
			DistanceRight = right;

			GenerateRuler();
			TimelineChanged?.Invoke();
		}

		public void Zoom(float referenceDistanceInMetres, bool zoomOut)
		{
			var currentDistanceInView = DistanceRight - DistanceLeft;

			// Zooming in stops within one metre of the full-magnification span; zooming out stops
			// once the whole timeline is shown.
			if (!zoomOut && currentDistanceInView <= MaxMagnificationMetresOnTimeline + 1) return;
			if (zoomOut && DistanceLeft == 0f && DistanceRight == Distance) return;

			float zoomInRatio = 1f / ZoomInRatio;
			var sizeChange = (zoomOut ? currentDistanceInView * ZoomInRatio : currentDistanceInView * zoomInRatio) - currentDistanceInView;
			referenceDistanceInMetres = Mathf.Clamp(referenceDistanceInMetres, DistanceLeft, DistanceRight);

			// The reference's fraction across the view; each edge moves in proportion so the
			// reference keeps its screen position. Example: view 0 to 100, reference 50, zoom in:
			// the size change is 11.11, giving 5.56 to 94.44.
			var refIndex = (referenceDistanceInMetres - DistanceLeft) / (float)(DistanceRight - DistanceLeft);

			float newLeft = DistanceLeft + sizeChange * refIndex;
			float newRight = DistanceRight - sizeChange * (1f - refIndex);

			DistanceLeft = Mathf.Clamp(newLeft, 0, Distance);
			DistanceRight = Mathf.Clamp(newRight, 0, Distance);

			// If zooming in went below the minimum span, the view is widened back to it, split by
			// refIndex, and the share that would cross a boundary is moved to the other side.
			if (newRight - newLeft < MaxMagnificationMetresOnTimeline)
			{
				var correction = MaxMagnificationMetresOnTimeline - (DistanceRight - DistanceLeft);

				var correctionLeft = correction * refIndex;
				var correctionRight = correction - correctionLeft;

				if (DistanceLeft - correctionLeft < 0)
				{
					correctionLeft = DistanceLeft;
					correctionRight = correction - correctionLeft;
				}
				else if (DistanceRight + correctionRight > Distance)
				{
					correctionRight = Distance - DistanceRight;
					correctionLeft = correction - correctionRight;
				}

				DistanceLeft = Mathf.Clamp(DistanceLeft - correctionLeft, 0, Distance);
				DistanceRight = Mathf.Clamp(DistanceRight + correctionRight, 0, Distance);
			}

			// Magnification is derived back from the resulting length: the full Distance gives 0
			// and the full-magnification span gives 1.
			magnification = Mathf.InverseLerp(Distance, MaxMagnificationMetresOnTimeline, DistanceRight - DistanceLeft);
			magnificationCached = magnification;

			GenerateRuler();

			analytics.SendTimelineZoomInteractionEventAsync(magnification).AsyncCall();
			TimelineChanged?.Invoke();
		}

		public void Pan(float deltaPx)
		{
			if (!TryGetUsableWidth(acceptedMinimum: 1f, out float usableWidth)) return;

			float onePixelInMetres = OneMetrePixelWidth(usableWidth);
			// OneMetrePixelWidth gives pixels per metre, so this converts pixels to metres.
			// Dragging right moves the view toward smaller distances. The clamp keeps the view
			// inside the timeline: with the left edge at 5, a request for -10 m becomes -5.
			float distanceChange = Mathf.Clamp(-deltaPx / onePixelInMetres, -DistanceLeft, Distance - DistanceRight);

			// A pan blocked at an edge sends no analytics and raises no event.
			if (distanceChange == 0f) return;

			DistanceLeft += distanceChange;
			DistanceRight += distanceChange;

			analytics.SendTimelinePanInteractionEventAsync().AsyncCall();

			GenerateRuler();
			TimelineChanged?.Invoke();
		}

		public float DistanceFromLocalPosition(float localXPos, bool clamp = true)
		{
			if (clamp)
			{
				// Positions inside the side margins snap to the window edges.
				if (localXPos < SideOffset) return DistanceLeft;
				if (localXPos > resolvedStyle.width - SideOffset) return DistanceRight;
			}

			if (!TryGetUsableWidth(acceptedMinimum: 1f, out float usableWidth)) return DistanceLeft;

			float onePixelInMetres = OneMetrePixelWidth(usableWidth);
			return DistanceLeft + (localXPos - SideOffset) / onePixelInMetres;
		}

		public float LocalPositionFromDistance(float metre, bool clamp = true)
		{
			float totalWidth = resolvedStyle.width;

			if (!TryGetUsableWidth(acceptedMinimum: 1f, out float usableWidth)) return totalWidth / 2f;
			if (clamp)
			{
				if (metre <= DistanceLeft) return SideOffset;
				if (metre >= DistanceRight) return totalWidth - SideOffset;
			}

			float onePixelInMetres = OneMetrePixelWidth(usableWidth);
			// Example: width 800 leaves 730 usable px; a view of 0 to 100 gives 7.3 px per metre,
			// so metre 50 maps to 365 + 35 = 400.
			return (metre - DistanceLeft) * onePixelInMetres + SideOffset;
		}

		private void GenerateRuler()
		{
			Clear();

			// Clear runs first, so an unusable width leaves the ruler empty.
			if (!float.IsNormal(resolvedStyle.width) || resolvedStyle.width <= 0f) return;

			GenerateDistanceLabels();
			GenerateMetreTicks();
			GenerateSubMetreTicks();
		}

		private void GenerateMetreTicks()
		{
			if (!TryGetUsableWidth(acceptedMinimum: 2 * TickReservedSpace, out float usableWidth)) return;

			// Metres per pixel, the inverse of OneMetrePixelWidth.
			var onePixelDistance = (DistanceRight - DistanceLeft) / usableWidth;
			var span = FindMinSpan(onePixelDistance, TickReservedSpace);

			foreach (var (_, localPos, level) in GenerateMarksPositions(span, onePixelDistance, TickReservedSpace, usableWidth))
			{
				var tick = CreateTick(level);
				tick.style.left = localPos + SideOffset;
				Add(tick);
			}
		}

		private void GenerateSubMetreTicks()
		{
			if (!TryGetUsableWidth(acceptedMinimum: 2 * SubMetreTickReservedSpace, out float usableWidth)) return;

			// Pixels per tenth of a metre; sub-metre ticks are drawn only when tenths are at least
			// 10 px apart, that is at 100 px per metre or more.
			float onePixel = OneMetrePixelWidth(usableWidth) / 10f;
			if (onePixel < SubMetreTickReservedSpace) return;

			// Indices count tenths of a metre in displayed distance; multiples of 10 are whole
			// metres and are left out.
			int firstSubMark = Mathf.CeilToInt(DisplayDistanceLeft * 10f);
			int lastSubMark = Mathf.FloorToInt(DisplayDistanceRight * 10f);

			float localPos = (firstSubMark - DisplayDistanceLeft * 10f) * onePixel;

			for (int i = firstSubMark; i <= lastSubMark; i++)
			{
				if (i % 10 != 0)
				{
					var tick = CreateSmallTick(i);
					tick.style.left = localPos + SideOffset;
					Add(tick);
				}

				localPos += onePixel;
			}
		}

		private void GenerateDistanceLabels()
		{
			if (!TryGetUsableWidth(acceptedMinimum: 2 * DistanceLabelReservedSpace, out float usableWidth)) return;

			var onePixelDistance = (DistanceRight - DistanceLeft) / usableWidth;
			var span = FindMinSpan(onePixelDistance, DistanceLabelReservedSpace);

			foreach (var (distanceInMetres, localPos, _) in
					 GenerateMarksPositions(span, onePixelDistance, DistanceLabelReservedSpace, usableWidth))
			{
				var label = CreateLabel(distanceInMetres);
				// Moved left by half the label width so the text is centred on the mark.
				label.style.left = localPos + SideOffset - DistanceLabelReservedSpace / 2f;
				Add(label);
			}
		}

		private int FindMinSpan(float onePixelDistance, float reservedSpace)
		{
			// Returns the smallest span whose pixel length exceeds reservedSpace. Example: at 0.5
			// m per pixel with 75 px reserved, 1, 5 and 10 m fail and 50 m gives 100 px. If none
			// fits, the largest span is used.
			foreach (var span in markDistanceSpans.Reverse())
			{
				if (span / onePixelDistance > reservedSpace)
				{
					return span;
				}
			}

			return markDistanceSpans[0];
		}

		/// <summary>
		/// Each tuple holds the displayed distance, the pixel x from the start of the usable area,
		/// and a level: 0 for major, 1 for minor.
		/// </summary>
		private List<(int, float, int)> GenerateMarksPositions(
			int span, float onePixelDistance, float reservedSpace, float usableWidth)
		{
			var marks = new List<(int, float, int)>();

			var (distance, localPos) = FindFirstAlignedMark(span, onePixelDistance);

			while (distance <= DisplayDistanceRight)
			{
				marks.Add((distance, localPos, 0));
				distance += span;
				localPos += span / onePixelDistance;
			}

			if (marks.Count == 0)
				return marks;

			// Last mark with width to end
			if (marks.Last().Item1 < DisplayDistance && DistanceRight == Distance)
			{
				marks.Add((Mathf.RoundToInt(DisplayDistance), usableWidth - 1f, 0));
				if (marks.Last().Item2 - marks[marks.Count - 2].Item2 < reservedSpace)
					marks.RemoveAt(marks.Count - 2);
			}

			// Adding additional marks
			if (span == markDistanceSpans[0])
				return marks; // there is no higher level than this

			// When the marks cover at least twice the next larger span, marks that are not
			// multiples of it become minor. Example: span 10 with marks 0 to 100 makes 0, 50 and
			// 100 major.
			int higherSpan = markDistanceSpans[Array.IndexOf(markDistanceSpans, span) - 1];
			if (higherSpan > (marks.Last().Item1 - marks.First().Item1) / 2)
				return marks; // don't need increase detail

			marks = marks.Select(m => (m.Item1, m.Item2, m.Item1 % higherSpan == 0 ? 0 : 1)).ToList();
			return marks;
		}

		private (int, float) FindFirstAlignedMark(int span, float onePixelDistance)
		{
			// The first multiple of span at or after the left edge: left 123 with span 50 gives
			// 150.
			int firstAligned = Mathf.CeilToInt(DisplayDistanceLeft / span) * span;
			int localPos = Mathf.RoundToInt((firstAligned - DisplayDistanceLeft) / onePixelDistance);
			return (firstAligned, localPos);
		}

		private bool TryGetUsableWidth(float acceptedMinimum, out float usableWidth)
		{
			usableWidth = resolvedStyle.width - 2 * SideOffset;
			// IsNormal rejects NaN, infinity, zero and subnormal widths.
			return float.IsNormal(usableWidth) && usableWidth >= acceptedMinimum;
		}

		private float OneMetrePixelWidth(float usableWidth) => usableWidth / (DistanceRight - DistanceLeft);

		/// <summary>
		/// Metres per pixel, or 1000 when the width is unusable.
		/// </summary>
		public float PixelWidthInDistance() =>
			TryGetUsableWidth(acceptedMinimum: 1f, out float usableWidth)
				? 1f / OneMetrePixelWidth(usableWidth)
				: 1000;

		private Label CreateLabel(int distanceInMetres)
		{
			var label = new Label
			{
				pickingMode = PickingMode.Ignore,
				style =
				{
					width = DistanceLabelReservedSpace,
					unityTextAlign = TextAnchor.MiddleCenter,
					position = Position.Absolute,
					top = 4f,
				}
			};

			// 2000 m and more is shown in kilometres with up to three decimals: 2500 gives
			// "2.5km", while 1500 gives "1500m".
			label.text = distanceInMetres >= 2000 ? $"{distanceInMetres / 1000f:0.###}km" : $"{distanceInMetres}m";

			label.AddToClassList("timeline-ruler__label");
			label.AddToClassList("regular12");
			label.AddToClassList("subtle");

			return label;
		}

		private VisualElement CreateTick(int level)
		{
			var tick = new VisualElement();
			tick.AddToClassList("timeline-ruler__tick");

			tick.pickingMode = PickingMode.Ignore;
			tick.style.width = 1f;
			// Both tick heights end at 32 px: major ticks are 24 + 8 and minor ticks are 28 + 4;
			// small ticks also end there at 30 + 2.
			tick.style.height = level == 0 ? 8 : 4;
			tick.style.position = Position.Absolute;
			tick.style.top = level == 0 ? 24 : 28;

			return tick;
		}

		private VisualElement CreateSmallTick(int i)
		{
			var tick = new VisualElement();
			tick.AddToClassList("timeline-ruler__frame_tick");

			tick.pickingMode = PickingMode.Ignore;
			tick.style.width = 1f;
			tick.style.height = 2;
			tick.style.position = Position.Absolute;
			tick.style.top = 30;

			return tick;
		}

		/// <summary>
		/// Hover sends preview true; press and drag send false.
		/// </summary>
		private void PointerSelectedPosition(float localXPos, bool preview)
			=> NavigateToDistance?.Invoke(DistanceFromLocalPosition(localXPos, clamp: true), preview);
	}
}
