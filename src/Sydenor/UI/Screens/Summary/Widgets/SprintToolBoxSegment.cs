/*
 * Sprint panel of the segment toolbox: the user moves the sprint's start by typing a distance, or
 * snaps its start or end to the current distance. Each edit is recorded in the history as a
 * before/after pair of segment copies.
 */
using Sydenor.Backend.AR;
using Sydenor.Backend.Segments;
using Sydenor.UI.Elements.TextFields;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    public class SprintToolBoxSegment : ToolBoxSegment
    {
        private Button setStartButton;
        private Button endStartButton;

        public override SegmentType Type => SegmentType.Sprint;

        public SprintToolBoxSegment(TemplateContainer template, ARSegmentsController controller, History<ARSegmentsController> history)
            : base(template, controller, history) { }

        protected override void InitViews()
        {
            base.InitViews();
            setStartButton = Root.Q<Button>("SetStartButton");
            setStartButton.clicked += OnSetStartButtonClicked;
            endStartButton = Root.Q<Button>("SetEndButton");
            endStartButton.clicked += OnSetEndButtonClicked;
            // The distance field acts only when a value is submitted, not on every change.
            distanceField.RegisterSubmitCallback<float>(OnDistanceFieldSubmitted);
        }

        private void OnDistanceFieldSubmitted(ChangeEvent<float> e)
        {
            // Copies the segment before the edit, so the history step holds both the old and the
            // new state.
            var previousData = new SegmentData(Data);
            // The field shows distance from the start, so the entered value is converted with
            // GetDistanceFromOrigin before it is applied.
            Controller.SetStartDistance(Controller.GetDistanceFromOrigin(e.newValue), Data);
            UpdateValues();
            history.Record(new HistorySegmentChange(previousData, Data), false);
        }

        private void OnSetStartButtonClicked()
        {
            // Snapping follows the same copy, apply, refresh and record order as a typed distance.
            var previousData = new SegmentData(Data);
            Controller.SetStartToCurrentDistance(Data);
            UpdateValues();
            history.Record(new HistorySegmentChange(previousData, Data), false);
        }

        private void OnSetEndButtonClicked()
        {
            var previousData = new SegmentData(Data);
            Controller.SetEndToCurrentDistance(Data);
            UpdateValues();
            history.Record(new HistorySegmentChange(previousData, Data), false);
        }
    }
}
