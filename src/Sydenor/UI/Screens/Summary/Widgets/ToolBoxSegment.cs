/*
 * Base panel for one segment type in the summary toolbox, binding a template's segmentContainer to
 * at most one SegmentData of that type from ARSegmentsController. CreateSegment builds the
 * subclass for the type and calls Init, which looks up the fields, sets their limits, runs the
 * subclass's InitViews, fills in values and sets label tooltips. The plus button toggles the
 * panel. When inactive, it either adds a default segment or, for types that choose candidates
 * first, raises NeedToSelectFromCandidates; when active, it cancels picking and deletes the
 * segment. Controller events and history steps call UpdateValues, which refreshes the fields,
 * validation tooltips and the expanded and picking-candidate classes.
 */
using System;
using System.Linq;
using Sydenor.Backend.AR;
using Sydenor.Backend.Segments;
using Sydenor.UI.Elements.TextFields;
using Sydenor.UI.Elements.Utils;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    public abstract class ToolBoxSegment
    {
        /// <summary>
        /// Raised when the panel starts picking a candidate segment.
        /// </summary>
        public Action? NeedToSelectFromCandidates;
        /// <summary>
        /// Raised with the panel's type when picking is cancelled without a choice.
        /// </summary>
        public Action<SegmentType>? CancelCandidateSelection;

        public abstract SegmentType Type { get; }

        protected VisualElement Root { get; private set; }

        /// <summary>
        /// The segment this panel edits, or null when none of this type is bound.
        /// </summary>
        protected SegmentData? Data { get; private set; }

        protected ARSegmentsController Controller { get; private set; } = null!;

        protected UnitFloatField distanceField;
        protected UnitFloatField lengthField;
        protected UnitFloatField avgGradeField;
        /// <summary>
        /// Set while the user is choosing a candidate; it keeps the panel expanded even without
        /// Data.
        /// </summary>
        protected bool isPickingCandidate;

        protected readonly History<ARSegmentsController> history;

        public static ToolBoxSegment CreateSegment(TemplateContainer template, ARSegmentsController controller, SegmentType type, History<ARSegmentsController> history)
        {
            // Unknown types throw; Init runs after construction, so the subclass's InitViews sees
            // a fully built base.
            ToolBoxSegment box = type switch
            {
                SegmentType.Climb => new ClimbToolBoxSegment(template, controller, history),
                SegmentType.Roll => new RollToolBoxSegment(template, controller, history),
                SegmentType.Sprint => new SprintToolBoxSegment(template, controller, history),
                _ => throw new ArgumentOutOfRangeException(nameof(type), $"Not expected segment type value: {type}"),
            };

            box.Init();
            return box;
        }

        /// <summary>
        /// The panel counts as active, and is drawn expanded, when it has a segment or is picking
        /// one.
        /// </summary>
        private bool IsActive => Data != null || isPickingCandidate;

        /// <summary>
        /// When true, the plus button starts candidate picking instead of adding a default segment.
        /// </summary>
        protected virtual bool ChooseCandidateFirst => false;

        protected ToolBoxSegment(TemplateContainer template, ARSegmentsController controller, History<ARSegmentsController> history)
        {
            Root = template.Q<VisualElement>("segmentContainer");
            // Binds to the first existing segment of this type, if any.
            Data = controller.GetSegments().FirstOrDefault(s => s.Type == Type);
            Controller = controller;
            this.history = history;
            Root.Q<Button>("plusButton").clicked += ExpandSegmentButton;
            Root.SetClass("expanded", Data != null);
            // Undo and redo steps refresh the displayed values.
            history.OnStepAction += UpdateValues;

            // Only the removal of this panel's own segment clears Data; any removal still
            // refreshes the fields.
            controller.SegmentRemoved += segment =>
            {
                if (segment == Data)
                {
                    Data = null;
                }

                UpdateValues();
            };


            // A new segment of this type is adopted only if the panel has none; otherwise Data
            // stays as it was.
            controller.SegmentAdded += segment =>
            {
                if (segment.Type == Type)
                {
                    if (Data == null)
                    {
                        Data = segment;
                    }
                }

                UpdateValues();
            };

            // A change to any segment refreshes the fields while this panel has a segment.
            controller.SegmentChanged += segment =>
            {
                if (Data != null)
                {
                    UpdateValues();
                }
            };
        }
        
        private void SetSegmentData()
        {
            // Adds a default segment of this type to the controller and records the addition.
            var segment = Controller.AddDefaultSegment(Type);
            Data = segment;
            UpdateValues();
            history.Record(new HistorySegmentAdd(Data), false);
        }

        public void SetSegmentData(SegmentData data)
        {
            // Segments of another type are ignored.
            if (data.Type != Type)
            {
                return;
            }

            var recordModel = new HistoryCompositeStepsSegments();

            // Removal of the old segment and addition of the new one go into one composite history
            // record.
            if (Data  != null)
            {
                recordModel.Add(new HistorySegmentRemove(Data));
            }

            Controller.AddSegment(data);
            Data = data;
            // Picking ends here, so UpdateValues shows the validation tooltips again.
            isPickingCandidate = false;
            UpdateValues();
            recordModel.Add(new HistorySegmentAdd(Data));
            
            history.Record(recordModel, false);
        }

        private void ExpandSegmentButton()
        {
            if (!IsActive)
            {
                if (!ChooseCandidateFirst)
                {
                    SetSegmentData();
                    return;
                }

                StartPickingCandidate();
                return;
            }
            
            // On an active panel, any picking is cancelled and the segment deleted; RemoveSegment
            // does nothing more when Data is null.
            CancelPickingCandidate();
            RemoveSegment();
        }

        protected void StartPickingCandidate()
        {
            isPickingCandidate = true;
            NeedToSelectFromCandidates?.Invoke();
            UpdateValues();
        }

        public void CancelPickingCandidate()
        {
            // Does nothing unless picking, so CancelCandidateSelection fires only for a real
            // cancellation.
            if (!isPickingCandidate)
            {
                return;
            }

            isPickingCandidate = false;
            CancelCandidateSelection?.Invoke(Type);
            UpdateValues();
        }

        protected virtual void RemoveSegment()
        {
            isPickingCandidate = false;
            if (Data == null)
            {
                return;
            }

            // The removal is recorded before the controller deletes the segment, and Data is
            // cleared afterwards.
            history.Record(new HistorySegmentRemove(Data), false);
            Controller.DeleteSegment(Data);
            Data = null;
            UpdateValues();
        }

        private void Init()
        {
            UIScreen.TooltipCreation(Root);
            distanceField = Root.Q<UnitFloatField>("Distance");
            lengthField = Root.Q<UnitFloatField>("Length");
            avgGradeField = Root.Q<UnitFloatField>("AvgGrade");
            // Both fields are limited to the range from 0 to the finish measured from the start;
            // e.g. a finish 42000 past the start gives 0..42000.
            var maxDistance = Controller.GetDistanceFromStart(Controller.FinishDistance);
            if (lengthField != null)
            {
                // The length field is disabled for types whose definition fixes the length; the
                // distance field works the same way for a fixed position.
                lengthField.SetEnabled(!ARSegmentsController.SegmentDefinitions[Type].FixedLength);
                lengthField.SetMinMax(0, maxDistance);
                lengthField.MaxPrecision = 1;
            }
            if (distanceField != null)
            {
                distanceField.SetEnabled(!ARSegmentsController.SegmentDefinitions[Type].FixedPosition);
                distanceField.SetMinMax(0, maxDistance);
                distanceField.MaxPrecision = 1;
            }

            // Average grade is display-only.
            avgGradeField?.SetEnabled(false);
            
            // InitViews runs after the fields are found, since SprintToolBoxSegment registers a
            // callback on distanceField.
            InitViews();
            UpdateValues();
            InitLabelTooltips();
        }

        private void InitLabelTooltips()
        {
            var definition = ARSegmentsController.SegmentDefinitions[Type];

            var distanceLabel = Root.Q<Label>("DistanceLabel");
            if (distanceLabel != null)
            {
                distanceLabel.tooltip = I18n.Ugc.Get("segmentsDistanceLabelTooltip", 300f);
            }

            var lengthLabel = Root.Q<Label>("LengthLabel");
            if (lengthLabel != null)
            {
                // Length and average grade labels describe the allowed range from the type's
                // definition.
                lengthLabel.tooltip = SegmentConstraintsFormatter.GetConstraintDescription(SegmentProperty.Length, definition.MinLength, definition.MaxLength);
            }

            var avgGradeLabel = Root.Q<Label>("AvgGradeLabel");
            if (avgGradeLabel != null)
            {
                avgGradeLabel.tooltip = SegmentConstraintsFormatter.GetConstraintDescription(SegmentProperty.AverageGrade, definition.MinGrade, definition.MaxGrade);
            }
        }

        protected virtual void InitViews()
        {
        }

        protected void UpdateValues()
        {
            if (Data != null)
            {
                // Values are set without notification, so a refresh does not fire the fields'
                // change callbacks; distance is shown relative to the start.
                distanceField?.SetValueWithoutNotify(Controller.GetDistanceFromStart(Data.StartDistance));
                lengthField?.SetValueWithoutNotify(Data.Length);
                avgGradeField?.SetValueWithoutNotify(Data.AverageGrade);

                // Validation tooltips are left as they are while a candidate is being picked.
                if (!isPickingCandidate)
                {
                    var validator = new SegmentValidator(Data);
                    var avgGradeTooltip = validator.TooltipAverageGrade();
                    var lengthTooltip = validator.TooltipLength();
                    var distanceTooltip = validator.TooltipDistance();
                    // A non-empty tooltip from the validator marks the field with the error class.
                    avgGradeField?.SetClass("tooltip--error", !string.IsNullOrEmpty(avgGradeTooltip));
                    lengthField?.SetClass("tooltip--error", !string.IsNullOrEmpty(lengthTooltip));
                    distanceField?.SetClass("tooltip--error", !string.IsNullOrEmpty(distanceTooltip));
                    
                    if (avgGradeField != null)
                    {
                        avgGradeField.tooltip = avgGradeTooltip;
                    }

                    if (lengthField != null)
                    {
                        lengthField.tooltip = lengthTooltip;
                    }

                    if (distanceField != null)
                    {
                        distanceField.tooltip = distanceTooltip;
                    }
                }
            }
            else
            {
                // With no segment every field shows 0.
                distanceField?.SetValueWithoutNotify(0);
                lengthField?.SetValueWithoutNotify(0);
                avgGradeField?.SetValueWithoutNotify(0);
            }

            // Both panel classes are reapplied on every refresh to match the picking and active
            // state.
            Root.SetClass("picking-candidate", isPickingCandidate);
            Root.SetClass("expanded", IsActive);
        }
        
        public void SetDisplay(bool value) => Root.SetDisplay(value);
    }
}
