/*
 * Combines several BaseKeyPointSubcontroller instances into one editable set of route key points,
 * and keeps its own state: a selection of ids, a clipboard of backups with relative distances, and
 * the pointer distance where a drag began. Each editing operation asks the subcontrollers to add,
 * remove or modify points and collects the history steps they return. It pushes them through
 * HistoryPush as one plain step or one composite step, then raises Changed. The delegate fields
 * are supplied by the owner and must be set before any method that calls them runs. Changed raised
 * by any subcontroller is forwarded to this class's Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Controller;
using Sydenor.Backend.AR.Object;
using UnityEngine;

namespace Sydenor.Backend.AR.KeyPoints
{
    /// <summary>
    /// The key points of several subcontrollers of one editor tool seen as one set: selection, clipboard,
    /// navigation and dragging of points along the route.
    /// </summary>
    public class MetaKeyPointSubcontroller
    {
        /// <summary>
        /// Kept in the order given; PasteFromClipboard and ConfirmTemporaryChange use the first
        /// subcontroller whose IsType accepts a point.
        /// </summary>
        private readonly BaseKeyPointSubcontroller[] subcontrollers;
        /// <summary>
        /// SelectPoint and SelectPoints keep this free of duplicates. It may still hold ids of
        /// points that no longer exist until SanitizeSelection or RemovePointsAt prunes them.
        /// </summary>
        private readonly List<Guid> selectedPoints = new List<Guid>();
        /// <summary>
        /// Backups paired with their distance from the first copied point. LoadClipboard can
        /// replace the list object, so it may be shared with the caller.
        /// </summary>
        private List<(ARPositionedObject point, float distance)> clipboard = new List<(ARPositionedObject, float)>();
        /// <summary>
        /// Pointer distance at the first OnPointDrag of a drag; null between drags, and reset by
        /// OnPointDragEnd.
        /// </summary>
        private float? dragStartDistance;

        public event Action Changed;

        /// <summary>
        /// None of these callbacks is null-checked here, so a method that reaches an unset one
        /// throws NullReferenceException.
        /// </summary>
        public Func<float> FrameCount;
        public Func<float, float> FrameToDistance;
        public Func<float, float> DistanceToFrame;
        public Func<float> CurrentDistance;
        public Action<float> JumpToDistance;
        public Action<HistoryStep<ARSceneControllerEditor>> HistoryPush;

        public MetaKeyPointSubcontroller(params BaseKeyPointSubcontroller[] subcontrollers)
        {
            this.subcontrollers = subcontrollers;
            foreach (var subcontroller in subcontrollers)
            {
                // The lambda reads Changed when it runs, so handlers added to Changed later still
                // receive subcontroller changes.
                subcontroller.Changed += () => Changed?.Invoke();
            }
        }

        /// <summary>
        /// Ids of the selected points (a copy).
        /// </summary>
        public List<Guid> SelectedPoints => selectedPoints.ToList();

        /// <summary>
        /// Previews of the points being dragged, at their temporary position, with the distance they would get.
        /// </summary>
        public List<(ARPositionedObject point, float distance)> TempPoints { get; private set; } = new List<(ARPositionedObject, float)>();

        /// <summary>
        /// Evaluated lazily, so each enumeration queries the subcontrollers again.
        /// </summary>
        public IEnumerable<ARPositionedObject> AllObjects() => subcontrollers.SelectMany(s => s.BaseGetPoints());

        #region Selection

        /// <summary>
        /// Selecting an id twice keeps one entry, and removing an absent id does nothing. Changed
        /// fires in every case.
        /// </summary>
        public void SelectPoint(Guid id, bool select = true)
        {
            if (select)
            {
                if (!selectedPoints.Contains(id))
                {
                    selectedPoints.Add(id);
                }
            }
            else
            {
                selectedPoints.Remove(id);
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// The cast selects the IEnumerable overload; without it a Guid[] would bind back to this
        /// params overload and recurse.
        /// </summary>
        public void SelectPoints(params Guid[] ids) => SelectPoints((IEnumerable<Guid>)ids);

        public void SelectPoints(IEnumerable<Guid> ids)
        {
            // Replaces the whole selection, dropping duplicates; an empty sequence clears it.
            selectedPoints.Clear();
            selectedPoints.AddRange(ids.Distinct());
            Changed?.Invoke();
        }

        /// <summary>
        /// Drops selected ids whose points no longer exist (after undo/redo).
        /// </summary>
        public void SanitizeSelection()
        {
            // The set is built once, so each selected id is checked in constant time.
            var existing = new HashSet<Guid>(AllObjects().Select(x => x.Id));
            // Changed fires only when at least one id was removed.
            if (selectedPoints.RemoveAll(id => !existing.Contains(id)) > 0)
            {
                Changed?.Invoke();
            }
        }

        public void RemoveSelectedPoints()
        {
            // Every selected id is offered to every subcontroller. BaseTryRemove returns null
            // where a subcontroller has no such point, and those nulls are dropped.
            var steps = selectedPoints
                .SelectMany(id => subcontrollers.Select(s => s.BaseTryRemove(id)))
                .Where(step => step != null)
                .ToList();

            selectedPoints.Clear();
            // One step is pushed as it is, several as a composite, and none pushes nothing.
            PushSteps(steps);
            Changed?.Invoke();
        }

        public void RemovePointsAt(float distance)
        {
            // Removes at most one point per subcontroller: the one its BaseGetPointAtDistance
            // reports at this distance.
            var steps = subcontrollers
                .Select(s => (controller: s, point: s.BaseGetPointAtDistance(distance)))
                .Where(x => x.point != null)
                .Select(x => x.controller.BaseTryRemove(x.point.Id))
                .Where(step => step != null)
                .ToList();

            // Drops selected ids that no longer match any object; AllObjects is enumerated again
            // for every selected id.
            selectedPoints.RemoveAll(id => AllObjects().All(x => x.Id != id));
            PushSteps(steps);
            Changed?.Invoke();
        }

        #endregion

        #region Clipboard

        /// <summary>
        /// Uses the given list as the clipboard, so a clipboard can outlive the controller.
        /// </summary>
        public void LoadClipboard(List<(ARPositionedObject, float)> list)
        {
            // The list is stored by reference, not copied, so later copies write into the caller's
            // list.
            clipboard = list;
        }

        /// <summary>
        /// Copies the selected points with their distances relative to the first of them.
        /// </summary>
        public void CopySelectionToClipboard()
        {
            // Sorting by DistanceOnRoute makes the nearest point the origin. For example, points
            // at 120 m and 150 m are stored at 0 and 30.
            var points = AllObjects().Where(x => selectedPoints.Contains(x.Id)).OrderBy(x => x.DistanceOnRoute).ToList();
            if (points.Count == 0)
            {
                return;
            }

            var origin = points[0].DistanceOnRoute;
            // Cleared only after at least one point was found, so copying with nothing selected
            // keeps the old clipboard.
            clipboard.Clear();
            // Backups are stored rather than the live points.
            clipboard.AddRange(points.Select(x => (x.BaseBackup(), x.DistanceOnRoute - origin)));
        }

        /// <summary>
        /// Pastes the clipboard with its first point at the distance, replacing points that stand there.
        /// </summary>
        public void PasteFromClipboard(float distance)
        {
            if (clipboard.Count == 0)
            {
                return;
            }

            var steps = new List<HistoryStep<ARSceneControllerEditor>>();
            var pasted = new List<Guid>();
            foreach (var (source, relativeDistance) in clipboard)
            {
                // Entries that no subcontroller accepts are skipped without notice.
                var subcontroller = subcontrollers.FirstOrDefault(s => s.IsType(source));
                if (subcontroller == null)
                {
                    continue;
                }

                // Pasting the example above at 500 m puts the points at 500 m and 530 m.
                var targetDistance = distance + relativeDistance;
                // A point already at the target is removed first and its removal is recorded, so a
                // paste replaces points instead of stacking them.
                var existing = subcontroller.BaseGetPointAtDistance(targetDistance);
                if (existing != null)
                {
                    var removed = subcontroller.BaseTryRemove(existing.Id);
                    if (removed != null)
                    {
                        steps.Add(removed);
                    }
                }

                // Each paste gets a fresh copy with a new Id, so the same clipboard can be pasted
                // again. Frame comes from the target distance, and any drag preview is cleared.
                var point = source.BaseBackup();
                point.Id = Guid.NewGuid();
                point.Frame = DistanceToFrame(targetDistance);
                point.TemporaryFrame = null;
                subcontroller.BaseAddPoint(point);
                // Removal and add steps share one list, so a single undo reverts the whole paste.
                steps.Add(subcontroller.BaseHistoryAdd(point));
                pasted.Add(point.Id);
            }

            PushSteps(steps);
            // The selection becomes the pasted points, and Changed is raised.
            SelectPoints(pasted);
        }

        #endregion

        #region Navigation

        public ARPositionedObject GetPreviousPoint()
        {
            var distance = CurrentDistance();
            var points = AllObjects().OrderBy(x => x.DistanceOnRoute).ToList();
            // Points within 0.1 m of the current distance count as here and are skipped. With no
            // point behind, the last point is returned; the result is null only when there are no
            // points.
            return points.LastOrDefault(x => x.DistanceOnRoute < distance - 0.1f) ?? points.LastOrDefault();
        }

        public ARPositionedObject GetNextPoint()
        {
            var distance = CurrentDistance();
            var points = AllObjects().OrderBy(x => x.DistanceOnRoute).ToList();
            // Same tolerance going forward; with no point ahead, the first point is returned.
            return points.FirstOrDefault(x => x.DistanceOnRoute > distance + 0.1f) ?? points.FirstOrDefault();
        }

        /// <summary>
        /// Seeks so that the edit cursor stands on the point.
        /// </summary>
        public void JumpToPoint(ARPositionedObject point)
        {
            if (point == null)
            {
                return;
            }

            // The edit cursor stands CursorOffset metres ahead of playback, so subtracting the
            // offset puts the cursor on the point.
            JumpToDistance(FrameToDistance(point.Frame) - ARSceneControllerEditor.CursorOffset);
        }

        #endregion

        #region Dragging

        /// <summary>
        /// Moves the selected points (temporarily) by the distance the pointer moved since the drag started.
        /// </summary>
        public void OnPointDrag(float distance)
        {
            // The first call of a drag records its start, and later calls measure from it. For
            // example, start 200 and pointer 215 give a delta of 15, so a point at 300 m previews
            // at the frame for 315 m.
            dragStartDistance ??= distance;
            var delta = distance - dragStartDistance.Value;
            // Previews are clamped to the valid frames, 0 to FrameCount - 1.
            var maxFrame = FrameCount() - 1;

            foreach (var point in AllObjects().Where(x => selectedPoints.Contains(x.Id)))
            {
                // Only TemporaryFrame changes here; Frame stays as it is until OnPointDragEnd
                // confirms.
                point.TemporaryFrame = Mathf.Clamp(DistanceToFrame(point.DistanceOnRoute + delta), 0, maxFrame);
                point.NeedsUpdateTransform = true;
            }

            RefreshTempPoints();
            Changed?.Invoke();
        }

        public void OnPointDragSetPreview(float? frame)
        {
            RefreshTempPoints();
            Changed?.Invoke();
        }

        public void OnPointDragEnd()
        {
            // Cleared first, so the next OnPointDrag starts a new drag.
            dragStartDistance = null;
            var steps = new List<HistoryStep<ARSceneControllerEditor>>();
            // ToList takes the set of points before ConfirmTemporaryChange modifies them through
            // their subcontrollers.
            foreach (var point in AllObjects().Where(x => selectedPoints.Contains(x.Id)).ToList())
            {
                steps.AddRange(ConfirmTemporaryChange(point));
                // Clearing the live point's preview lets RefreshTempPoints drop it.
                point.TemporaryFrame = null;
            }

            PushSteps(steps);
            RefreshTempPoints();
            Changed?.Invoke();
        }

        public void RefreshTempPoints()
        {
            // Previews are backups with Frame and DistanceOnRoute taken from TemporaryFrame, so
            // the live points stay untouched.
            TempPoints = AllObjects()
                .Where(x => x.TemporaryFrame.HasValue)
                .Select(x =>
                {
                    var preview = x.BaseBackup();
                    preview.Frame = x.TemporaryFrame.Value;
                    preview.DistanceOnRoute = FrameToDistance(preview.Frame);
                    return (preview, preview.DistanceOnRoute);
                })
                .ToList();
        }

        /// <summary>
        /// Moves the point to its temporary frame for real; returns the history steps of the change (none when it did not move).
        /// </summary>
        public IEnumerable<HistoryStep<ARSceneControllerEditor>> ConfirmTemporaryChange(ARPositionedObject point)
        {
            var steps = new List<HistoryStep<ARSceneControllerEditor>>();
            // Nothing is done when there is no preview, or when the preview frame equals the
            // current frame within float tolerance.
            if (point?.TemporaryFrame == null || Mathf.Approximately(point.TemporaryFrame.Value, point.Frame))
            {
                return steps;
            }

            var subcontroller = subcontrollers.FirstOrDefault(s => s.IsType(point));
            if (subcontroller == null)
            {
                return steps;
            }

            // Two separate backups: after carries the new frame and distance, and both go into the
            // modify step so undo and redo can each restore one.
            var before = point.BaseBackup();
            var after = point.BaseBackup();
            after.Frame = point.TemporaryFrame.Value;
            after.DistanceOnRoute = FrameToDistance(after.Frame);

            // The subcontroller applies after to the point with this Id.
            subcontroller.BasePointModify(point.Id, after, before);
            steps.Add(subcontroller.BaseHistoryModify(before, after));
            return steps;
        }

        #endregion

        /// <summary>
        /// A null step is ignored, so a BaseTryRemove result can be passed straight in.
        /// </summary>
        public void AddPointToHistory(HistoryStep<ARSceneControllerEditor> step)
        {
            if (step != null)
            {
                HistoryPush(step);
            }
        }

        private void PushSteps(List<HistoryStep<ARSceneControllerEditor>> steps)
        {
            // A single step is pushed without wrapping. Several become one composite, so one undo
            // reverts them all.
            if (steps.Count == 1)
            {
                HistoryPush(steps[0]);
            }
            else if (steps.Count > 1)
            {
                HistoryPush(new HistoryCompositeStep(steps));
            }
        }
    }
}
