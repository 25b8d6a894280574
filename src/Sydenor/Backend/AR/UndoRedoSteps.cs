/*
 * Undo/redo records for the AR scene editor and the segment list. Each step stores what it needs
 * when it is built and later replays it through the controller passed to Undo or Redo, so no step
 * holds a controller of its own. Modify steps keep the object's Id plus the Backup() results of
 * its before and after states, and can absorb a following step for the same Id through
 * TryConsolidate. Add steps remove by Id on undo and add again on redo; each Remove step
 * subclasses its Add step and swaps the two. Composite steps run their children forward on redo
 * and in reverse on undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.Segments;
using SydenorLib.Utils;

namespace Sydenor.Backend.AR
{
    /// <summary>
    /// Records a change to one lighting point, replayed by handing the stored model for that Id to
    /// ModifyLightIntensityPoint.
    /// </summary>
    public class HistoryModifyIntensityStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly Guid guid;
        private readonly ARLightingModel beforeData;
        /// <summary>
        /// Not readonly because TryConsolidate replaces it with a later step's after state, so one
        /// step can cover a whole run of edits.
        /// </summary>
        private ARLightingModel afterData;
        
        public HistoryModifyIntensityStep(ARLightingModel before, ARLightingModel after)
        {
            // The Id is taken from before only; the Id of after is never read.
            guid = before.Id;
            beforeData = before.Backup();
            afterData = after.Backup();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyLightIntensityPoint(guid, beforeData);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyLightIntensityPoint(guid, afterData);
        }
        
        /// <summary>
        /// Merges next into this step only when it is the same step type, for the same Id, and
        /// AreAllChanged is false. After a merge, Redo jumps straight to next's final state while
        /// Undo still returns to this step's original before state. Returning false leaves both
        /// steps separate.
        /// </summary>
        public override bool TryConsolidate(HistoryStep<ARSceneControllerEditor> next)
        {
            if (next is not HistoryModifyIntensityStep nextIntensityStep)
                return false;
            if (nextIntensityStep.guid != guid)
                return false;
            if (AreAllChanged())
                return false;
            
            afterData = nextIntensityStep.afterData;
            return true;

            // Builds two flags: whether Intensity changed in either step, and whether Frame
            // changed in either step; with two flags, > 1 means both are set. Example: this step
            // moves intensity from 1 to 2 and next moves it from 2 to 3, so only the first flag is
            // true and the steps merge. If next moves the frame instead, both flags are true and
            // the steps stay separate undo entries.
            bool AreAllChanged() =>
                new[] {
                    afterData.Intensity != beforeData.Intensity || nextIntensityStep.afterData.Intensity != nextIntensityStep.beforeData.Intensity,
                    afterData.Frame != beforeData.Frame || nextIntensityStep.afterData.Frame != nextIntensityStep.beforeData.Frame
                }
                .Count(x => x) > 1;
        }
    }
    
    /// <summary>
    /// Same pattern as the intensity step, but for a shading point, replayed through
    /// ModifyShadingPoint.
    /// </summary>
    public class HistoryModifyShadowStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly Guid guid;
        private readonly ARShadingModel beforeData;
        private ARShadingModel afterData;
        
        public HistoryModifyShadowStep(ARShadingModel before, ARShadingModel after)
        {
            guid = before.Id;
            beforeData = before.Backup();
            afterData = after.Backup();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyShadingPoint(guid, beforeData);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyShadingPoint(guid, afterData);
        }
        
        public override bool TryConsolidate(HistoryStep<ARSceneControllerEditor> next)
        {
            if (next is not HistoryModifyShadowStep nextShadowStep)
                return false;
            if (nextShadowStep.guid != guid)
                return false;
            if (AreAllChanged())
                return false;
            
            afterData = nextShadowStep.afterData;
            return true;

            // Compares the Intensity and Frame of ARShadingModel and blocks the merge only when
            // both kinds of change appear across the two steps.
            bool AreAllChanged() =>
                new[] {
                    afterData.Intensity != beforeData.Intensity || nextShadowStep.afterData.Intensity != nextShadowStep.beforeData.Intensity,
                    afterData.Frame != beforeData.Frame || nextShadowStep.afterData.Frame != nextShadowStep.beforeData.Frame
                }
                .Count(x => x) > 1;
        }
    }

    /// <summary>
    /// Records a newly added shading point. Undo removes it by Id through RemoveObject; Redo gives
    /// AddShadingPoint a fresh Backup() result instead of the stored field itself.
    /// </summary>
    public class HistoryAddShadowStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly ARShadingModel point;

        public HistoryAddShadowStep(ARShadingModel point)
        {
            this.point = point.Backup();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.RemoveObject(point.Id);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.AddShadingPoint(point.Backup());
        }
    }

    public class HistoryAddIntensityStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly ARLightingModel point;

        public HistoryAddIntensityStep(ARLightingModel point)
        {
            this.point = point.Backup();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.RemoveObject(point.Id);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.AddLightingPoint(point.Backup());
        }
    }

    /// <summary>
    /// Removal mirrors addition: Undo runs the base Redo to put the point back, and Redo runs the
    /// base Undo to delete it by Id again. The point passed in is the one Undo re-adds.
    /// </summary>
    public class HistoryRemoveIntensityStep : HistoryAddIntensityStep
    {
        public HistoryRemoveIntensityStep(ARLightingModel point) : base(point)
        {
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            base.Redo(ctrl);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            base.Undo(ctrl);
        }
    }

    /// <summary>
    /// Mirrors HistoryAddShadowStep in the same way: Undo re-adds the shading point and Redo
    /// removes it by Id.
    /// </summary>
    public class HistoryRemoveShadowStep : HistoryAddShadowStep
    {
        public HistoryRemoveShadowStep(ARShadingModel point) : base(point)
        {
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            base.Redo(ctrl);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            base.Undo(ctrl);
        }
    }

    /// <summary>
    /// Light direction counterpart of the modify steps, replayed through ModifyLightDirectionPoint.
    /// </summary>
    public class HistoryModifyDirectionStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly Guid Guid;
        private readonly ARLightDirectionModel beforeData;
        private ARLightDirectionModel afterData;
        
        public HistoryModifyDirectionStep(ARLightDirectionModel before, ARLightDirectionModel after)
        {
            Guid = before.Id;
            beforeData = before.Backup();
            afterData = after.Backup();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyLightDirectionPoint(Guid, beforeData);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyLightDirectionPoint(Guid, afterData);
        }
        
        public override bool TryConsolidate(HistoryStep<ARSceneControllerEditor> next)
        {
            if (next is not HistoryModifyDirectionStep nextDirectionStep)
                return false;
            if (nextDirectionStep.Guid != Guid)
                return false;
            if (AreAllChanged())
                return false;
            
            afterData = nextDirectionStep.afterData;
            return true;
            
            // Height and Azimuth share the first flag, so a step that changes both still counts
            // once. The merge is blocked only when a change to either angle and a frame change
            // both appear across the two steps.
            bool AreAllChanged() => new[] {
                    afterData.Height != beforeData.Height || 
                    afterData.Azimuth != beforeData.Azimuth ||
                    nextDirectionStep.afterData.Height != nextDirectionStep.beforeData.Height || 
                    nextDirectionStep.afterData.Azimuth != nextDirectionStep.beforeData.Azimuth,
                    afterData.Frame != beforeData.Frame || nextDirectionStep.afterData.Frame != nextDirectionStep.beforeData.Frame
                }
                .Count(x => x) > 1;
        }
    }

    public class HistoryAddDirectionStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly ARLightDirectionModel point;

        public HistoryAddDirectionStep(ARLightDirectionModel point)
        {
            this.point = point.Backup();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.RemoveObject(point.Id);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.AddLightDirectionPoint(point.Backup());
        }
    }

    /// <summary>
    /// Undo re-adds the direction point and Redo removes it by Id, by swapping the base calls.
    /// </summary>
    public class HistoryRemoveDirectionStep : HistoryAddDirectionStep
    {
        public HistoryRemoveDirectionStep(ARLightDirectionModel point) : base(point)
        {
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            base.Redo(ctrl);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            base.Undo(ctrl);
        }
    }

    /// <summary>
    /// Split point counterpart. Its value flag compares Text with !=, which for strings compares
    /// contents.
    /// </summary>
    public class HistoryModifySplitStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly Guid Guid;
        private readonly ARSplitModel beforeData;
        private ARSplitModel afterData;
        
        public HistoryModifySplitStep(ARSplitModel before, ARSplitModel after)
        {
            Guid = before.Id;
            beforeData = before.Backup();
            afterData = after.Backup();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifySplitPoint(Guid, beforeData);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifySplitPoint(Guid, afterData);
        }
        
        public override bool TryConsolidate(HistoryStep<ARSceneControllerEditor> next)
        {
            if (next is not HistoryModifySplitStep nextSplitStep)
                return false;
            if (nextSplitStep.Guid != Guid)
                return false;
            if (AreAllChanged())
                return false;
            
            afterData = nextSplitStep.afterData;
            return true;
            
            bool AreAllChanged() =>
                new[] {
                    afterData.Text != beforeData.Text || nextSplitStep.afterData.Text != nextSplitStep.beforeData.Text,
                    afterData.Frame != beforeData.Frame || nextSplitStep.afterData.Frame != nextSplitStep.beforeData.Frame
                }
                .Count(x => x) > 1;
        }
    }

    public class HistoryAddSplitStep : HistoryStep<ARSceneControllerEditor>
    {
        /// <summary>
        /// Optional callback run after both undo and redo; when it is null, the ?. call skips it.
        /// </summary>
        private readonly Action afterAction;
        private readonly ARSplitModel point;

        public HistoryAddSplitStep(ARSplitModel point, Action afterAction)
        {
            this.point = point.Backup();
            this.afterAction = afterAction;
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            // The callback runs after RemoveObject or AddSplitPoint, so it sees the scene with the
            // change already applied.
            ctrl.RemoveObject(point.Id);
            afterAction?.Invoke();
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.AddSplitPoint(point.Backup());
            afterAction?.Invoke();
        }
    }

    /// <summary>
    /// Inherits the callback, so it still runs after each of the swapped Undo and Redo calls.
    /// </summary>
    public class HistoryRemoveSplitStep : HistoryAddSplitStep
    {
        public HistoryRemoveSplitStep(ARSplitModel point, Action afterAction) : base(point, afterAction)
        {
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            base.Redo(ctrl);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            base.Undo(ctrl);
        }
    }

    public class HistoryModifyVisibilityStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly Guid Guid;
        private readonly ARVisibilityModel beforeData;
        private ARVisibilityModel afterData;
        
        public HistoryModifyVisibilityStep(ARVisibilityModel before, ARVisibilityModel after)
        {
            Guid = before.Id;
            beforeData = before.Backup();
            afterData = after.Backup();
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyVisibilityPoint(Guid, beforeData);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyVisibilityPoint(Guid, afterData);
        }

        /// <summary>
        /// Unlike the other modify steps there is no AreAllChanged check: any following visibility
        /// step for the same Id is merged, whatever fields it changed.
        /// </summary>
        public override bool TryConsolidate(HistoryStep<ARSceneControllerEditor> next)
        {
            if (next is not HistoryModifyVisibilityStep nextVisibilityStep)
                return false;
            if (nextVisibilityStep.Guid != Guid)
                return false;
            
            afterData = nextVisibilityStep.afterData;
            return true;
        }
    }

    public class HistoryAddVisibilityStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly ARVisibilityModel point;

        public HistoryAddVisibilityStep(ARVisibilityModel point)
        {
            this.point = point.Backup();
        }
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.RemoveObject(point.Id);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.AddVisibilityPoint(point.Backup());
        }
    }

    public class HistoryRemoveVisibilityStep : HistoryAddVisibilityStep
    {
        public HistoryRemoveVisibilityStep(ARVisibilityModel point) : base(point)
        {
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            base.Redo(ctrl);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            base.Undo(ctrl);
        }
    }

    /// <summary>
    /// Lane width counterpart. Right and Left share the value flag and Frame has the other, so
    /// merges follow the same rule as the light steps.
    /// </summary>
    public class HistoryModifyWidthStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly Guid Guid;
        private readonly ARLaneWidthModel beforeData;
        private ARLaneWidthModel afterData;

        public HistoryModifyWidthStep(ARLaneWidthModel before, ARLaneWidthModel after)
        {
            Guid = before.Id;
            beforeData = before.Backup();
            afterData = after.Backup();
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyLaneWidthPoint(Guid, beforeData);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.ModifyLaneWidthPoint(Guid, afterData);
        }
        
        public override bool TryConsolidate(HistoryStep<ARSceneControllerEditor> next)
        {
            if (next is not HistoryModifyWidthStep nextWidthStep)
                return false;
            if (nextWidthStep.Guid != Guid)
                return false;
            if (AreAllChanged())
                return false;
            
            afterData = nextWidthStep.afterData;
            return true;
            
            bool AreAllChanged() =>
                new[] {
                    afterData.Right != beforeData.Right || afterData.Left != beforeData.Left || 
                    nextWidthStep.afterData.Right != nextWidthStep.beforeData.Right || nextWidthStep.afterData.Left != nextWidthStep.beforeData.Left,
                    afterData.Frame != beforeData.Frame || nextWidthStep.afterData.Frame != nextWidthStep.beforeData.Frame
                }
                .Count(x => x) > 1;
        }
    }

    public class HistoryAddWidthStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly ARLaneWidthModel point;

        public HistoryAddWidthStep(ARLaneWidthModel point)
        {
            this.point = point.Backup();
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.RemoveObject(point.Id);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.AddLaneWidthPoint(point.Backup());
        }
    }

    /// <summary>
    /// Undo re-adds the lane width point and Redo removes it by Id, by swapping the base calls.
    /// </summary>
    public class HistoryRemoveWidthStep : HistoryAddWidthStep
    {
        public HistoryRemoveWidthStep(ARLaneWidthModel point) : base(point)
        {
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            base.Redo(ctrl);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            base.Undo(ctrl);
        }
    }

    /// <summary>
    /// Stores only the two frame numbers, with no object Id, and replays them through
    /// SetStartFrame; HistoryChangeRouteFinish does the same through SetFinishFrame.
    /// </summary>
    public class HistoryChangeRouteStart : HistoryStep<ARSceneControllerEditor>
    {
        private readonly float beforeFrame;
        private readonly float afterFrame;
        
        public HistoryChangeRouteStart(float beforeFrame, float afterFrame)
        {
            this.beforeFrame = beforeFrame;
            this.afterFrame = afterFrame;
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.SetStartFrame(beforeFrame);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.SetStartFrame(afterFrame);
        }
    }

    public class HistoryChangeRouteFinish : HistoryStep<ARSceneControllerEditor>
    {
        private readonly float beforeFrame;
        private readonly float afterFrame;
        
        public HistoryChangeRouteFinish(float beforeFrame, float afterFrame)
        {
            this.beforeFrame = beforeFrame;
            this.afterFrame = afterFrame;
        }

        public override void Undo(ARSceneControllerEditor ctrl)
        {
            ctrl.SetFinishFrame(beforeFrame);
        }

        public override void Redo(ARSceneControllerEditor ctrl)
        {
            ctrl.SetFinishFrame(afterFrame);
        }
    }

    /// <summary>
    /// Groups several editor steps so they are undone and redone as one entry.
    /// </summary>
    public class HistoryCompositeStep : HistoryStep<ARSceneControllerEditor>
    {
        private readonly HistoryStep<ARSceneControllerEditor>[] steps;

        public HistoryCompositeStep(IEnumerable<HistoryStep<ARSceneControllerEditor>> steps)
        {
            // ToArray copies the sequence once, so later changes to the caller's collection do not
            // alter the group and a lazy query is not re-run on each undo.
            this.steps = steps.ToArray();
        }
        
        public override void Undo(ARSceneControllerEditor ctrl)
        {
            // Enumerable.Reverse yields the items in reverse without changing the array. Undoing
            // from last to first matters when a later step depends on an earlier one, such as an
            // object that is added and then modified.
            steps.Reverse().ForEach(x => x.Undo(ctrl));
        }
        
        public override void Redo(ARSceneControllerEditor ctrl)
        {
            steps.ForEach(x => x.Redo(ctrl));
        }
    }

    /// <summary>
    /// Stores the segment instance as given; Undo deletes that same instance and Redo adds it back.
    /// </summary>
    public class HistorySegmentAdd : HistoryStep<ARSegmentsController>
    {
        private readonly SegmentData newSegment;

        public HistorySegmentAdd(SegmentData newSegment)
        {
            this.newSegment = newSegment;
        }
        
        public override void Undo(ARSegmentsController ctrl)
        {
            ctrl.DeleteSegment(newSegment);
        }

        public override void Redo(ARSegmentsController ctrl)
        {
            ctrl.AddSegment(newSegment);
        }
    }
    
    /// <summary>
    /// Inverse of HistorySegmentAdd: Undo adds the stored instance back and Redo deletes it.
    /// </summary>
    public class HistorySegmentRemove : HistoryStep<ARSegmentsController>
    {
        private readonly SegmentData segment;

        public HistorySegmentRemove(SegmentData segment)
        {
            this.segment = segment;
        }
        
        public override void Undo(ARSegmentsController ctrl)
        {
            ctrl.AddSegment(segment);
        }
        
        public override void Redo(ARSegmentsController ctrl)
        {
            ctrl.DeleteSegment(segment);
        }
    }
    
    /// <summary>
    /// Records an edit to a segment that stays the same object. original is the live instance that
    /// was edited, while before and after are built from copyBefore and originalAfter with the
    /// SegmentData constructor when the step is created. Undo and Redo write one of them into
    /// original with Set, then pass original itself to SaveUpdatedSegment, so the controller
    /// receives the same instance each time.
    /// </summary>
    public class HistorySegmentChange : HistoryStep<ARSegmentsController>
    {
        private readonly SegmentData original;
        private readonly SegmentData before;
        private readonly SegmentData after;

        public HistorySegmentChange(SegmentData copyBefore, SegmentData originalAfter)
        {
            original = originalAfter;
            before = new SegmentData(copyBefore);
            after = new SegmentData(originalAfter);
        }
        
        public override void Undo(ARSegmentsController ctrl)
        {
            original.Set(before);
            ctrl.SaveUpdatedSegment(original);
        }

        public override void Redo(ARSegmentsController ctrl)
        {
            original.Set(after);
            ctrl.SaveUpdatedSegment(original);
        }
    }

    /// <summary>
    /// Generic group filled after construction through Add. Because the constructor is protected,
    /// only subclasses such as HistoryCompositeStepsSegments can create one.
    /// </summary>
    public class HistoryCompositeStep<T> : HistoryStep<T>
    {
        private readonly List<HistoryStep<T>> steps = new List<HistoryStep<T>>();

        protected HistoryCompositeStep()
        {
        }

        public void Add(HistoryStep<T> step)
        {
            steps.Add(step);
        }
        
        public override void Undo(T ctrl)
        {
            // ToArray comes first because List<T>.Reverse() reverses the list in place and returns
            // void. On the array, the LINQ Reverse yields a reversed sequence and leaves the
            // stored order intact for later Redo calls.
            steps.ToArray().Reverse().ForEach(x => x.Undo(ctrl));
        }
        
        public override void Redo(T ctrl)
        {
            steps.ForEach(x => x.Redo(ctrl));
        }
    }

    /// <summary>
    /// Concrete composite for segment steps; its implicit public constructor makes the protected
    /// base constructor usable.
    /// </summary>
    public class HistoryCompositeStepsSegments : HistoryCompositeStep<ARSegmentsController>
    {
        
    }
}
