/*
 * Connects a roll segment's start and end buttons and its distance and length fields to the
 * segment controller. Every handler follows the same order: snapshot the current segment data, let
 * the controller change it, refresh the shown values, then record the before and after pair in the
 * undo history.
 */
using Sydenor.Backend.AR;
using Sydenor.Backend.Segments;
using Sydenor.UI.Elements.TextFields;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    public class RollToolBoxSegment : ToolBoxSegment
    {
        private Button setStartButton;
        /// <summary>
        /// Bound to the element named SetEndButton; its click moves the segment end, not the start.
        /// </summary>
        private Button endStartButton;
        public override SegmentType Type => SegmentType.Roll;

        public RollToolBoxSegment(TemplateContainer template, ARSegmentsController controller, History<ARSegmentsController> history) : base(template, controller, history)
        {
        }

        protected override void InitViews()
        {
            base.InitViews();
            setStartButton = Root.Q<Button>("SetStartButton");
            setStartButton.clicked += OnSetStartButtonClicked;
            endStartButton = Root.Q<Button>("SetEndButton");
            endStartButton.clicked += OnSetEndButtonClicked;
            distanceField.RegisterSubmitCallback<float>(OnDistanceFieldSubmitted);
            lengthField.RegisterSubmitCallback<float>(OnLengthFieldSubmitted);
        }

        private void OnLengthFieldSubmitted(ChangeEvent<float> e)
        {
            // The snapshot is taken before the controller touches Data, so the history entry can
            // hold the state from before the edit.
            var oldData = new SegmentData(Data);
            Controller.SetLength(e.newValue, Data);
            UpdateValues();
            history.Record(new HistorySegmentChange(oldData, Data), false);
        }

        private void OnDistanceFieldSubmitted(ChangeEvent<float> e)
        {
            var oldData = new SegmentData(Data);
            // The typed value goes through GetDistanceFromOrigin before it is used as the start
            // distance.
            Controller.SetStartDistance(Controller.GetDistanceFromOrigin(e.newValue), Data);
            UpdateValues();
            history.Record(new HistorySegmentChange(oldData, Data), false);
        }

        private void OnSetStartButtonClicked()
        {
            var oldData = new SegmentData(Data);
            Controller.SetStartToCurrentDistance(Data);
            UpdateValues();
            history.Record(new HistorySegmentChange(oldData, Data), false);
        }

        private void OnSetEndButtonClicked()
        {
            var oldData = new SegmentData(Data);
            Controller.SetEndToCurrentDistance(Data);
            UpdateValues();
            history.Record(new HistorySegmentChange(oldData, Data), false);
        }
    }
}
