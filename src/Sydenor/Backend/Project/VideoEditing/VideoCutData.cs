using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using Sydenor.UI.Analytics;
using SydenorLib.Utils.Threading;
using UnityEngine;

namespace Sydenor.Backend.Project.VideoEditing
{
    /// <summary>
    /// The cut of a project's videos played one after another, in frames of the high-res video: the kept range
    /// StartFrame..EndFrame, the removed areas inside it and the crop rectangle in pixels.
    /// A cut-in begins a removed area at a frame, a cut-out ends one there. Without a selected area either of them
    /// creates an area reaching to the neighbouring area (or the range end) and selects it until the next change;
    /// with a selected area they move its start or its end. Areas never overlap and never reach the first or the
    /// last frame of the range; start and end cannot move over an area.
    /// </summary>
    public class VideoCutData
    {
        private readonly IUiAnalyticsManager analytics;
        private readonly List<CutoutArea> cutoutAreas = new List<CutoutArea>();
        private readonly Stack<State> undoStates = new Stack<State>();
        private readonly Stack<State> redoStates = new Stack<State>();

        public int StartFrame { get; private set; }
        public int EndFrame { get; private set; }

        /// <summary>Sorted by StartFrame.</summary>
        public IReadOnlyList<CutoutArea> CutoutAreas => cutoutAreas;

        public CutoutArea Selected { get; private set; }

        /// <summary>Set when a cut-in/cut-out created the selected area: the next change deselects it.</summary>
        public bool DeselectCutOnNextChange { get; set; }

        public RectInt CropData { get; set; }

        /// <summary>Time.time of the last unsaved edit.</summary>
        public float? LastChangeTime { get; private set; }

        public VideoCutData(IUiAnalyticsManager analytics)
        {
            this.analytics = analytics;
        }

        public static VideoCutData Deserialize(string json, IUiAnalyticsManager analytics)
        {
            var state = json.ToObject<State>();
            // Apply leaves the crop alone, so it is set here. History starts empty after loading.
            var result = new VideoCutData(analytics) { CropData = state.CropData };
            result.Apply(state);
            return result;
        }

        public string Serialize()
        {
            var state = TakeState();
            // Snapshots leave the crop at its default, so undo never changes it.
            state.CropData = CropData;
            return state.ToJSON();
        }

        public void ClearAndInitialize(int startFrame, int endFrame)
        {
            StartFrame = startFrame;
            EndFrame = endFrame;
            cutoutAreas.Clear();
            Selected = null;
            DeselectCutOnNextChange = false;
            undoStates.Clear();
            redoStates.Clear();
            LastChangeTime = null;
        }

        public void ClearLastChangeTime()
        {
            LastChangeTime = null;
        }

        public bool IsFrameEnabled(int frame)
        {
            return frame >= StartFrame && frame <= EndFrame && !cutoutAreas.Any(area => area.Contains(frame));
        }

        /// <summary>Number of kept frames.</summary>
        public float GetTotalFrameDuration()
        {
            // Range 0..100 with area 10..19 gives 100 - 9 = 91.
            return EndFrame - StartFrame - cutoutAreas.Sum(area => area.EndFrame - area.StartFrame);
        }

        #region Guards

        public bool CanSetStart(int frame)
        {
            // The start may not move to or past the first area.
            return frame >= 0 && frame != StartFrame && frame < EndFrame
                   && (cutoutAreas.Count == 0 || frame < cutoutAreas[0].StartFrame);
        }

        public bool CanSetEnd(int frame)
        {
            return frame > StartFrame && frame != EndFrame
                   && (cutoutAreas.Count == 0 || frame > cutoutAreas[cutoutAreas.Count - 1].EndFrame);
        }

        public bool CanCutIn(int frame)
        {
            return PreviewCutIn(frame) != null;
        }

        public bool CanCutOut(int frame)
        {
            return PreviewCutOut(frame) != null;
        }

        public bool CanRemoveCut()
        {
            return Selected != null;
        }

        public bool CanUndo()
        {
            return undoStates.Count > 0;
        }

        public bool CanRedo()
        {
            return redoStates.Count > 0;
        }

        #endregion

        #region Previews

        /// <summary>The area a cut-in at this frame would make (a new object), or null when it is not allowed.</summary>
        public CutoutArea PreviewCutIn(int frame)
        {
            if (Selected != null)
            {
                int index = cutoutAreas.IndexOf(Selected);
                // Frame 0 stays reserved for the range start, and the previous area's last frame
                // stays outside. Keeping frame below EndFrame leaves at least two frames. A cut at
                // the current start is rejected so that it pushes no undo state.
                int lowest = index > 0 ? cutoutAreas[index - 1].EndFrame + 1 : StartFrame + 1;
                return frame >= lowest && frame < Selected.EndFrame && frame != Selected.StartFrame
                    ? new CutoutArea(frame, Selected.EndFrame)
                    : null;
            }

            if (frame <= StartFrame || !IsFrameEnabled(frame))
                return null;

            CutoutArea next = cutoutAreas.FirstOrDefault(area => area.StartFrame > frame);
            // Ending one frame before the next area keeps areas apart. Range 0..100 with area
            // 50..60 and a cut-in at 20 gives 20..49.
            int end = next != null ? next.StartFrame - 1 : EndFrame - 1;
            return frame < end ? new CutoutArea(frame, end) : null;
        }

        /// <summary>The area a cut-out at this frame would make (a new object), or null when it is not allowed.</summary>
        public CutoutArea PreviewCutOut(int frame)
        {
            if (Selected != null)
            {
                int index = cutoutAreas.IndexOf(Selected);
                int highest = index < cutoutAreas.Count - 1 ? cutoutAreas[index + 1].StartFrame - 1 : EndFrame - 1;
                return frame <= highest && frame > Selected.StartFrame && frame != Selected.EndFrame
                    ? new CutoutArea(Selected.StartFrame, frame)
                    : null;
            }

            if (frame >= EndFrame || !IsFrameEnabled(frame))
                return null;

            CutoutArea previous = cutoutAreas.LastOrDefault(area => area.EndFrame < frame);
            // Areas are sorted and never overlap, so this is the nearest earlier area. With area
            // 50..60, a cut-out at 80 gives 61..80.
            int start = previous != null ? previous.EndFrame + 1 : StartFrame + 1;
            return start < frame ? new CutoutArea(start, frame) : null;
        }

        #endregion

        #region Edits

        public bool SetStart(int frame)
        {
            if (!CanSetStart(frame))
                return false;

            BeginChange();
            StartFrame = frame;
            EndChange();
            analytics.SendCutStartSetPositionInteractionEventAsync(frame).AsyncCall();
            return true;
        }

        public bool SetEnd(int frame)
        {
            if (!CanSetEnd(frame))
                return false;

            BeginChange();
            EndFrame = frame;
            EndChange();
            analytics.SendCutFinishSetPositionInteractionEventAsync(frame).AsyncCall();
            return true;
        }

        public bool AddCutIn(int frame)
        {
            return AddCut(PreviewCutIn(frame), frame);
        }

        public bool AddCutOut(int frame)
        {
            return AddCut(PreviewCutOut(frame), frame);
        }

        private bool AddCut(CutoutArea area, int frame)
        {
            if (area == null)
                return false;

            // The snapshot is taken before either branch, so moving a selected area can also be
            // undone.
            BeginChange();
            if (Selected != null)
            {
                // Bounds are changed in place so that Selected stays the same object as the list
                // entry. The preview keeps it between its neighbours, so the sort order still
                // holds.
                Selected.StartFrame = area.StartFrame;
                Selected.EndFrame = area.EndFrame;
                EndChange();
                return true;
            }

            cutoutAreas.Add(area);
            // Neighbour lookups by index and the start/end guards depend on this order.
            cutoutAreas.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
            // EndChange must run before the new area is selected, or it would deselect the area at
            // once.
            EndChange();
            Selected = area;
            // The opposite cut can therefore still move the new area once: a cut-in at 20 makes
            // 20..49, then a cut-out at 40 makes 20..40 and deselects it.
            DeselectCutOnNextChange = true;
            analytics.SendCutAddInteractionEventAsync(frame).AsyncCall();
            return true;
        }

        /// <summary>Selects the area holding the frame, or deselects it (or, outside every area, the selected one).</summary>
        public bool SelectOrDeselect(int frame)
        {
            CutoutArea area = cutoutAreas.FirstOrDefault(a => a.Contains(frame));
            if (area == null && Selected == null)
                return false;

            // Clicking the selected area deselects it, and clicking outside every area deselects
            // as well. Clearing the flag keeps a manually chosen area selected through later
            // edits.
            Selected = area == Selected ? null : area;
            DeselectCutOnNextChange = false;
            return true;
        }

        public bool TrashCut()
        {
            if (!CanRemoveCut())
                return false;

            BeginChange();
            CutoutArea area = Selected;
            cutoutAreas.Remove(area);
            Selected = null;
            DeselectCutOnNextChange = false;
            EndChange();
            analytics.SendCutAddDeleteInteractionEventAsync(area.StartFrame).AsyncCall();
            return true;
        }

        public bool Undo()
        {
            return Restore(undoStates, redoStates);
        }

        public bool Redo()
        {
            return Restore(redoStates, undoStates);
        }

        private bool Restore(Stack<State> from, Stack<State> to)
        {
            if (from.Count == 0)
                return false;

            // The current state goes to the opposite stack first, so undo and redo can alternate.
            to.Push(TakeState());
            Apply(from.Pop());
            LastChangeTime = Time.time;
            return true;
        }

        private void BeginChange()
        {
            undoStates.Push(TakeState());
            // A new edit discards the redo history.
            redoStates.Clear();
        }

        private void EndChange()
        {
            if (DeselectCutOnNextChange)
            {
                Selected = null;
                DeselectCutOnNextChange = false;
            }

            LastChangeTime = Time.time;
        }

        #endregion

        private State TakeState()
        {
            return new State
            {
                StartFrame = StartFrame,
                EndFrame = EndFrame,
                CutoutAreas = cutoutAreas.Select(area => new AreaState { StartFrame = area.StartFrame, EndFrame = area.EndFrame }).ToList()
            };
        }

        /// <summary>Restores the editable state (range and areas); the crop stays.</summary>
        private void Apply(State state)
        {
            StartFrame = state.StartFrame;
            EndFrame = state.EndFrame;
            cutoutAreas.Clear();
            if (state.CutoutAreas != null)
            {
                // New objects are built here, which is why Selected has to be cleared below.
                cutoutAreas.AddRange(state.CutoutAreas.Select(area => new CutoutArea(area.StartFrame, area.EndFrame)));
            }

            // Saved files may list areas in any order.
            cutoutAreas.Sort((a, b) => a.StartFrame.CompareTo(b.StartFrame));
            Selected = null;
            DeselectCutOnNextChange = false;
        }

        /// <summary>The saved form (the <c>videocut</c> file) and the undo/redo snapshot.</summary>
        private class State
        {
            /// <summary>
            /// These names form the saved file format, and renaming them breaks existing files.
            /// </summary>
            [JsonPropertyName("startFrame")]
            public int StartFrame;
            [JsonPropertyName("endFrame")]
            public int EndFrame;
            [JsonPropertyName("cutoutAreas")]
            public List<AreaState> CutoutAreas;
            [JsonPropertyName("crop")]
            public RectInt CropData;
        }

        private class AreaState
        {
            [JsonPropertyName("startFrame")]
            public int StartFrame;
            [JsonPropertyName("endFrame")]
            public int EndFrame;
        }
    }
}
