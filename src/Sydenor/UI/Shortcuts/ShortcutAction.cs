/*
 * Lists the actions a shortcut can trigger, grouped by area: lane keys, model nudging, moving,
 * rotating, scaling and tools, clipboard, deletion, video, history, admin and asset editor
 * toggles, depth mask, cut-area jumps and segment picking. No values are assigned, so each
 * member's number follows its position, None is 0 and the default of an unset field, and inserting
 * a member shifts every later number.
 */
namespace Sydenor.UI.Shortcuts
{
    public enum ShortcutActionType
    {
        None,

        LaneNextKey,
        LanePreviousKey,
        LaneKeyCreate,
        LaneKeyMoveLeft,
        LaneKeyMoveRight,

        LaneKeyScale,
        LaneKeyDescale,

        ModelLeft,
        ModelRight,
        ModelForward,
        ModelBackward,
        ModelUp,
        ModelDown,

        ModelMoveLeft,
        ModelMoveRight,
        ModelMoveForward,
        ModelMoveBackward,
        ModelMoveUp,
        ModelMoveDown,

        /// <summary>
        /// Each rotation axis has a clockwise and counter-clockwise pair, and ModelRotateReset
        /// follows all six.
        /// </summary>
        ModelRotateX_Cw,
        ModelRotateX_Ccw,

        ModelRotateY_Cw,
        ModelRotateY_Ccw,

        ModelRotateZ_Cw,
        ModelRotateZ_Ccw,

        ModelRotateReset,

        ModelScaleUniformPlus,
        ModelScaleUniformMinus,

        ModelScaleReset,

        ModelToolsMove,
        ModelToolsRotate,
        ModelToolsScale,
        ModelToolsFlip,
        ModelToolsClone,
        ModelToolsCloneReverse,
        ModelToolsFall,
        ModelToolsAlign,
        ModelToolReplace,
        ModelToolsRemove,

        ModelDeselect,

        ModelCopyToClipboard,
        ModelPasteFromClipboard,
        ModelCutToClipboard,
        
        DeleteObjectOrKeypoint,

        VideoPlayToggle,
        VideoForward,
        VideoBackward,

        HistoryUndo,
        HistoryRedo,

        PasteDummyProject,

        ToggleAdminPanel,
        ToggleAssetEditor,
        AssetEditorDeleteItem,

        ToggleDepthMaskVisibility,

        CutAreaJumpPrevious,
        CutAreaJumpNext,

        SegmentsCancelPick,
    }
}
