/*
 * Rebuilds the timeline's segment and climb-candidate elements from SegmentsController, disposing
 * the old ones first, then lays them out through UpdateSegments or UpdateClimbWidgetAreas.
 */
namespace Sydenor.UI.Screens.Summary.Widgets
{
    public partial class SegmentsTimelineWidget
    {
        private void LoadSegments()
        {
            // Disposes before clearing, so no replaced element stays alive.
            segments.ForEach(s => s.Dispose());
            segments.Clear();
            foreach (var data in SegmentsController.GetSegments())
            {
                segments.Add(CreateSegmentInstance(data));
            }

            UpdateSegments();
        }

        // Climb candidates the user can pick on the timeline; rebuilt whenever the controller recomputes them.
        private void LoadClimbingWidgets()
        {
            climbingWidgetsAreas.ForEach(s => s.Dispose());
            climbingWidgetsAreas.Clear();
            foreach (var data in SegmentsController.GetVisibleClimbingWidgetAreas())
            {
                var element = CreateSegmentInstance(data);
                element.IsWidget = true;
                // Captures the element, so OnCandidateChosen knows which candidate raised the
                // event.
                element.Selected += selected => OnCandidateChosen(selected, element);
                climbingWidgetsAreas.Add(element);
            }

            UpdateClimbWidgetAreas();
        }
    }
}
