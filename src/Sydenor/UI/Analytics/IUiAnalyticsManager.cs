/*
 * Declares the asynchronous analytics calls the UI can make: a screen-view call, a generic
 * interaction call taking a path and loose parameters with a delayed twin, and many narrow
 * interaction calls that each take only the values of one action. Every member returns a Task, so
 * callers may await completion or let it run. The interface holds no state and sets no call order,
 * leaving formatting and sending to the implementation.
 */
using System.Threading.Tasks;
using SydenorLib.Analytics.Model;

namespace Sydenor.UI.Analytics
{
    public interface IUiAnalyticsManager
    {
        /// <summary>
        /// type is optional and defaults to AnalyticsComponentType.Main, so a call with only a name
        /// reports that component type.
        /// </summary>
        Task SendScreenViewEventAsync(string name, AnalyticsComponentType type = AnalyticsComponentType.Main);
        /// <summary>
        /// parameters is a params array, so callers list zero or more values inline; a call with
        /// none gives an empty array, while an explicit null argument arrives as a null array.
        /// </summary>
        Task SendInteractionEventAsync(string path, params object[] parameters);
        /// <summary>
        /// Same signature as SendInteractionEventAsync, and nothing here carries a delay value, so
        /// any delay lies entirely with the implementation.
        /// </summary>
        Task SendInteractionEventDelayedAsync(string path, params object[] parameters);
        /// <summary>
        /// Zoom is the only timeline value passed, as a float; the pan call below carries no data
        /// at all.
        /// </summary>
        Task SendTimelineZoomInteractionEventAsync(float zoom);
        Task SendTimelinePanInteractionEventAsync();
        Task SendLocalProjectSubmittedInteractionEventAsync(string id, string name);
        Task SendUploadAbortedInteractionEventAsync(string id);
        Task SendRemoveProjectInteractionEventAsync(string id, bool remote);
        Task SendVideoPlaybackInteractionEventAsync(bool play);
        Task SendVideoSetFrameInteractionEventAsync(int targetFrame);
        Task SendVideoSetDistanceInteractionEventAsync(int targetDistance);
        Task SendVideoSpeedInteractionEventAsync(int ratio);
        Task SendVideoQualityInteractionEventAsync(int qualityIndex);
        Task SendCutStartSetPositionInteractionEventAsync(int frame);
        Task SendCutFinishSetPositionInteractionEventAsync(int frame);
        Task SendCutAddInteractionEventAsync(int frame);
        Task SendCutAddDeleteInteractionEventAsync(int frame);
        Task SendStartFinishSetStartInteractionEventAsync(float distance);
        Task SendStartFinishSetFinishInteractionEventAsync(float distance);
        Task SendSplitAddInteractionEventAsync(string name, float distance);
        Task SendSplitRemovedInteractionEventAsync(string name, float distance);
        Task SendSplitRenameInteractionEventAsync(string oldName, string newName, float distance);
        Task SendLaneDefinitionAddKeyInteractionEventAsync(float distance);
        Task SendLaneDefinitionDeleteKeyInteractionEventAsync(float distance);
        Task SendLaneDefinitionEditKeyInteractionEventAsync(float distance);
        Task SendTrafficDirectionInteractionEventAsync(bool left);
        Task SendVisibilityAddMainKeyInteractionEventAsync(float distance);
        Task SendVisibilityDeleteMainKeyInteractionEventAsync(float distance);
        /// <summary>
        /// Unlike the add and delete visibility members, this edit call carries the values before
        /// and after the change along with the distance.
        /// </summary>
        Task SendVisibilityEditMainKeyInteractionEventAsync(float visibilityBefore, float visibilityNaw,float distance);
        Task SendLightningAddMainKeyInteractionEventAsync(float distance);
        Task SendLightningDeleteMainKeyInteractionEventAsync(float distance);
        Task SendLightningEditMainKeyInteractionEventAsync(float distance);
        Task SendLightningAddDirectionKeyInteractionEventAsync(float distance);
        Task SendLightningDeleteDirectionKeyInteractionEventAsync(float distance);
        Task SendLightningEditDirectionKeyInteractionEventAsync(float distance);
        Task SendLightningAddShadingKeyInteractionEventAsync(float distance);
        Task SendLightningDeleteShadingKeyInteractionEventAsync(float distance);
        Task SendLightningEditShadingKeyInteractionEventAsync(float distance);

        /// <summary>
        /// Add describes one model by distance, name and type, while remove and duplicate below
        /// take a count and a single types string, so one call can cover several models.
        /// </summary>
        Task SendModelAddInteractionEventAsync(float distance, string name,string type);
        Task SendModelRemoveInteractionEventAsync(int count, string types);
        Task SendModelDuplicateInteractionEventAsync(int count, string types);
        /// <summary>
        /// Move, distance, rotate and scale default count to 1, so a bare call reports one model;
        /// flip, the two align calls, replace and selection change must be given a count.
        /// </summary>
        Task SendModelMoveInteractionEventAsync(int count=1);
        Task SendModelDistanceInteractionEventAsync(int count = 1);
        Task SendModelRotateInteractionEventAsync(int count = 1);
        Task SendModelScaleInteractionEventAsync(int count = 1);
        Task SendModelFlipInteractionEventAsync(int count);
        Task SendModelAlignToGroundInteractionEventAsync(int count);
        Task SendModelAlignToRowInteractionEventAsync(int count);
        Task SendModelReplaceInteractionEventAsync(int count);
        Task SendModelConfirmButtonInteractionEventAsync();

        Task SendModelTrashcanButtonInteractionEventAsync();
        Task SendRightColumnTabInteractionEventAsync(string name);
        Task SendModelSelectionChangedInteractionEventAsync(int count);
        Task SendModelInRideMessageEditedInteractionEventAsync();

        /// <summary>
        /// Height-profile calls take an int, strings and bool toggles but no distance, unlike the
        /// key-editing calls above.
        /// </summary>
        Task SendHeightProfileNormalizationInteractionEventAsync(int value);
        Task SendHeightProfileSelectInteractionEventAsync();
        Task SendHeightProfileToolInteractionEventAsync(string toolType, bool reversed);
        Task SendHeightProfileChangeClampTargetInteractionEventAsync(string targetProfile);
        Task SendHeightProfileShowInteractionEventAsync(string name,bool show);
        Task SendHeightProfileLockPositionInteractionEventAsync(bool enabled);
        Task SendHeightProfileResetInteractionEventAsync();

        /// <summary>
        /// Thumbnail size arrives as separate int width and height; submit reports only whether it
        /// succeeded.
        /// </summary>
        Task SendSummaryInsertThumbnailInteractionEventAsync(int width, int height);
        Task SendSummarySubmitInteractionEventAsync(bool success);
        Task SendSummaryAccessibilityInteractionEventAsync(string accessType);
    }
}
