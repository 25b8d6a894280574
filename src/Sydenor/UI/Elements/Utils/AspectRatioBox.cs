/*
 * Keeps a single inner content element at a fixed width-to-height ratio inside whatever space the
 * box gets, by adding equal margins on the two sides that have extra room. When geometry changes,
 * children added to the box are moved into the inner element so they size with it. Ratio edits
 * from UXML or code are batched into one delayed update, while geometry changes and attaching to a
 * panel update immediately.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Linq;

namespace Sydenor.UI.Elements.Utils
{
    [UxmlElement]
    public partial class AspectRatioBox : VisualElement
    {
        /// <summary>
        /// Width and Height only form a ratio, so their units do not matter: 16 and 9 give the same
        /// result as 1.78 and 1.
        /// </summary>
        [UxmlAttribute]
        public float Width
        {
            get { return width; }
            set
            {
                width = value;
                isSizeDirty = true;
                ScheduleUpdateSize();
            }
        }

        [UxmlAttribute]
        public float Height
        {
            get { return height; }
            set
            {
                height = value;
                isSizeDirty = true;
                ScheduleUpdateSize();
            }
        }

        [UxmlAttribute]
        public Color BackgroundColor
        {
            get { return backgroundColor; }
            set
            {
                backgroundColor = value;
                if (content != null)
                    content.style.backgroundColor = value;
            }
        }

        private readonly VisualElement content;
        private float width = 16f;
        private float height = 9f;
        private bool isSizeDirty = false;
        private bool isScheduled = false;
        private Color backgroundColor = Color.clear;

        public AspectRatioBox()
        {
            RegisterCallback<GeometryChangedEvent>(GeometryChanged);
            RegisterCallback<AttachToPanelEvent>(_ => UpdateSize());

            content = new VisualElement
            {
                name = "AspectContent"
            };
            content.style.flexGrow = 1;
            content.style.backgroundColor = backgroundColor;
            Add(content);

            UpdateSize();
        }

        /// <summary>
        /// Moves at most one child per event, the first one that is not the content element, then
        /// recomputes the margins.
        /// </summary>
        private void GeometryChanged(GeometryChangedEvent evt)
        {
            var first = Children().FirstOrDefault(x => x != content);
            if (first != null)
            {
                Remove(first);
                content.Add(first);
            }
            UpdateSize();
        }

        /// <summary>
        /// Coalesces rapid Width and Height changes. Only one update is pending at a time, it runs
        /// 100 ms later, and it uses whatever values are set by then.
        /// </summary>
        private void ScheduleUpdateSize()
        {
            if (isScheduled)
                return;

            isScheduled = true;
            schedule.Execute(() =>
            {
                if (isSizeDirty)
                {
                    UpdateSize();
                    isSizeDirty = false;
                }
                isScheduled = false;
            }).ExecuteLater(100);
        }

        private void UpdateSize()
        {
            // Before layout has resolved a size the values are NaN and nothing is changed. The
            // attach and geometry callbacks run this again later.
            if (float.IsNaN(resolvedStyle.width) || float.IsNaN(resolvedStyle.height))
                return;

            float targetAspectRatio = width / height;
            // A zero or negative side falls back to a square ratio.
            if (width <= 0 || height <= 0)
                targetAspectRatio = 1;

            float difference = resolvedStyle.width / resolvedStyle.height - targetAspectRatio;

            // Differences under 0.01 count as a match and clear all four margins.
            if (Mathf.Abs(difference) < 0.01f)
            {
                content.style.marginLeft = content.style.marginRight = 0;
                content.style.marginTop = content.style.marginBottom = 0;
                return;
            }

            // A wider box gets side margins and a taller one gets top and bottom margins. For a
            // 400x100 box at 16:9 (about 1.78), the box ratio of 4 is wider, so each side margin
            // is (400 - 100 * 1.78) / 2, about 111.
            if (difference > 0)
            {
                float margin = (resolvedStyle.width - resolvedStyle.height * targetAspectRatio) / 2f;
                content.style.marginLeft = content.style.marginRight = margin;
                content.style.marginTop = content.style.marginBottom = 0;
            }
            else
            {
                float margin = (resolvedStyle.height - resolvedStyle.width / targetAspectRatio) / 2f;
                content.style.marginLeft = content.style.marginRight = 0;
                content.style.marginTop = content.style.marginBottom = margin;
            }
        }
    }
}
