/*
 * Undo and redo stacks of reversible edit steps applied to one controller. Recording a step clears
 * the redo stack. It also merges the step into the previous one when that step is not sealed, has
 * the same runtime type and accepts it in TryConsolidate. Undo and Redo move a step between the
 * stacks, then raise OnStepAction before HistoryChanged and send an analytics event.
 */
using System;
using System.Collections.Generic;
using Sydenor.UI.Analytics;
using SydenorLib.Utils.Threading;

namespace Sydenor.Backend.AR
{
    public class History<TController>
    {
        public event Action HistoryChanged;

        public event Action OnStepAction;

        private TController controller;
        private readonly IUiAnalyticsManager analytics;

        private Stack<HistoryStep<TController>> undoHistory = new Stack<HistoryStep<TController>>();
        private Stack<HistoryStep<TController>>  redoHistory = new Stack<HistoryStep<TController>>();

        public History(TController controller, IUiAnalyticsManager analytics)
        {
            this.controller = controller;
            this.analytics = analytics;
        }

        public void Record(HistoryStep<TController> step, bool seal = false)
        {
            // Any new step makes the undone steps unreachable, so redo is cleared even when the
            // step is merged.
            redoHistory.Clear();
            var lastStep = undoHistory.Count > 0 ? undoHistory.Peek() : null;
            // A merged step is dropped, and the previous step must already contain its effect.
            if (lastStep is null || lastStep.IsSealed || lastStep.GetType() != step.GetType() || !lastStep.TryConsolidate(step))
                undoHistory.Push(step);
            HistoryChanged?.Invoke();

            // Sealing happens after pushing, so it locks this step, or the step it merged into,
            // against later merges.
            if (seal)
                SealLastStep();
        }

        public void SealLastStep()
        {
            if (undoHistory.Count > 0)
                undoHistory.Peek().Seal();
        }

        public bool CanUndo => undoHistory.Count > 0;

        public bool CanRedo => redoHistory.Count > 0;

        public void Undo()
        {
            if (!CanUndo)
            {
                return;
            }

            var step = undoHistory.Pop();
            step.Undo(controller);
            // The step's Undo runs before it moves to the redo stack.
            redoHistory.Push(step);

            OnStepAction?.Invoke();
            HistoryChanged?.Invoke();
            // When analytics is null, the whole call chain is skipped.
            analytics?.SendInteractionEventAsync("undo").AsyncCall();
        }
        
        public void Redo()
        {
            if (!CanRedo)
            {
                return;
            }

            var step = redoHistory.Pop();
            step.Redo(controller);
            undoHistory.Push(step);

            OnStepAction?.Invoke();
            HistoryChanged?.Invoke();
            analytics?.SendInteractionEventAsync("redo").AsyncCall();
        }
    }

    public abstract class HistoryStep<TController>
    {
        public abstract void Undo(TController ctrl);

        public abstract void Redo(TController ctrl);

        /// <summary>
        /// If true, no other step can try to consolidate with this one. Needed for "select" history records.
        /// </summary>
        public bool IsSealed { get; private set; } = false;

        /// <summary>
        /// Try to consolidate this HistoryStep with another one into one HistoryStep. Will skip the recording of the second one.
        /// Needed for example for these repeated ones (moving a point 5 times should only be 1 step)
        /// </summary>
        public virtual bool TryConsolidate(HistoryStep<TController> next) => false;

        /// <summary>
        /// Sealing is one-way: nothing in this type clears IsSealed.
        /// </summary>
        public void Seal() => IsSealed = true;
    }
}
