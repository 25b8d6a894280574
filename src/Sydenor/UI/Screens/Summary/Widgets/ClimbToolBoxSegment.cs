/*
 * Climb panel of the segment toolbox: because ChooseCandidateFirst is true, the base plus button
 * starts candidate picking instead of adding a default climb, and a change button lets the user
 * pick again for a climb that already exists.
 */
using Sydenor.Backend.AR;
using Sydenor.Backend.Segments;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    public class ClimbToolBoxSegment : ToolBoxSegment
    {
        private Button changeSegmentButton;

        public override SegmentType Type => SegmentType.Climb;

        protected override bool ChooseCandidateFirst => true;

        public ClimbToolBoxSegment(TemplateContainer template, ARSegmentsController controller, History<ARSegmentsController> history)
            : base(template, controller, history) { }

        protected override void InitViews()
        {
            base.InitViews();
            changeSegmentButton = Root.Q<Button>("ChangeSegmentButton");
            changeSegmentButton.clicked += OnChangeSegmentButtonClicked;
        }

        private void OnChangeSegmentButtonClicked()
        {
            // Picking again needs an existing climb; with none, the plus button starts the first
            // pick.
            if (Data == null)
            {
                return;
            }

            StartPickingCandidate();
        }
    }
}
