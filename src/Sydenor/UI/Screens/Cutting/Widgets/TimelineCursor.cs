/*
 * Draws a cursor marker at a frame on the timeline. The ruler turns the frame into the marker's
 * left offset and a time for the optional label. The Head and Tail children are found by name.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Cutting.Widgets
{
    public class TimelineCursor
    {
        /// <summary>
        /// Visibility.Hidden hides the marker but keeps its layout space.
        /// </summary>
        public bool Hidden
        {
            get { return body.style.visibility == UnityEngine.UIElements.Visibility.Hidden; }
            set { body.style.visibility = value ? UnityEngine.UIElements.Visibility.Hidden : UnityEngine.UIElements.Visibility.Visible; }
        }

        private TimelineRuler ruler;

        private VisualElement body;
        private VisualElement head;
        private VisualElement tail;
        private Label label;

        public TimelineCursor(VisualElement root, TimelineRuler ruler, bool ghost = false)
        {
            this.ruler = ruler;

            this.body = root;
            this.head = root.Q("Head");
            this.tail = root.Q("Tail");
            this.label = root.Q<Label>("Label");
            
            // Ignored picking lets pointer events reach the timeline beneath the cursor.
            body.pickingMode = PickingMode.Ignore;
            head.pickingMode = PickingMode.Ignore;
            tail.pickingMode = PickingMode.Ignore;
            if (label != null) label.pickingMode = PickingMode.Ignore;

            // The ghost class lets stylesheets tell a preview cursor apart.
            if (ghost) body.AddToClassList("ghost");
        }

        public void SetPosition(int frame)
        {
            body.style.left = ruler.LocalPositionFromFrame(frame);

            // The format prints hours, minutes, seconds and hundredths, so 83.5 seconds reads
            // 00:01:23.50.
            if (label != null) label.text = ruler.TimeFromFrame(frame).ToString("hh\\:mm\\:ss\\.ff");
        }
    }
}
