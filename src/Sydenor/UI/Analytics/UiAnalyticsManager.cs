/*
 * Turns UI actions into analytics events. Each public Send…InteractionEventAsync wrapper picks a
 * path and a parameter list and passes them to one of two senders. Each sender asks the injected
 * IAnalyticEventManager for an InteractionAnalyticsEventDataCollector, marks it as a button
 * element, sets an interaction id and a UI id, and sends it. Both ids start with
 * currentScreenName, the only mutable state, which SendScreenViewEventAsync sets while reporting a
 * screen view; interactions sent before any screen view carry only the bare path. The delayed
 * sender differs only in getting its collector through CreateDelayedEventDataCollector, keyed by
 * the path, with a fixed one-second delay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using SydenorLib.Analytics;
using JetBrains.Annotations;
using SydenorLib.Analytics.Basic;
using SydenorLib.Analytics.Model;
using SydenorLib.Logging;

namespace Sydenor.UI.Analytics
{
    [UsedImplicitly]
    public class UiAnalyticsManager : IUiAnalyticsManager
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        /// <summary>
        /// Delay handed to every delayed collector: 1000 ms, the same for all paths.
        /// </summary>
        private static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// Source of all event collectors; a new collector is requested for every event sent.
        /// </summary>
        private readonly IAnalyticEventManager analyticEventManager;
        /// <summary>
        /// Screen name from the latest SendScreenViewEventAsync call, used as the first segment of
        /// both ids. It is null until that first call, and until then ids start with the path
        /// itself.
        /// </summary>
        private string currentScreenName;

        public UiAnalyticsManager(IAnalyticEventManager analyticEventManager)
        {
            this.analyticEventManager = analyticEventManager;
        }

        /// <summary>
        /// The interaction id carries the parameters but the UI id carries only screen and path.
        /// Events for the same control with different values therefore share a UI id but differ in
        /// interaction id. Awaiting SendAsync passes the send's completion or exception on to the
        /// caller.
        /// </summary>
        public async Task SendInteractionEventAsync(string path, params object[] parameters)
        {
            await analyticEventManager.CreateEventDataCollector<InteractionAnalyticsEventDataCollector>()
                .WithButtonElementType()
                .WithInteractionId(CreateInteractionId(path, parameters))
                .WithUid(CreateUiId(path))
                .SendAsync();
        }

        /// <summary>
        /// Same chain as SendInteractionEventAsync, except that the collector comes from
        /// CreateDelayedEventDataCollector, keyed by the path, with DefaultDelay. The zoom, pan,
        /// frame, distance, speed, rename, edit-key, move/rotate/scale, selection and several
        /// height-profile wrappers below use this sender.
        /// </summary>
        public async Task SendInteractionEventDelayedAsync(string path, params object[] parameters)
        {
            await analyticEventManager.CreateDelayedEventDataCollector<InteractionAnalyticsEventDataCollector>(path,
                    DefaultDelay)
                .WithButtonElementType()
                .WithInteractionId(CreateInteractionId(path, parameters))
                .WithUid(CreateUiId(path))
                .SendAsync();
        }

        /// <summary>
        /// Zoom is passed as a float, so the id holds its ToString form with decimals. Distances
        /// elsewhere are cast to int first.
        /// </summary>
        public Task SendTimelineZoomInteractionEventAsync(float zoom)
        {
            return SendInteractionEventDelayedAsync("zoom", zoom);
        }

        public Task SendTimelinePanInteractionEventAsync()
        {
            return SendInteractionEventDelayedAsync("pan");
        }

        /// <summary>
        /// Parameters are appended in order, so with name "Lap" and id "42" the id ends in
        /// submit/Lap/id/42. The name value has no key before it.
        /// </summary>
        public Task SendLocalProjectSubmittedInteractionEventAsync(string id, string name)
        {
            return SendInteractionEventAsync("submit", name, "id", id);
        }

        public Task SendUploadAbortedInteractionEventAsync(string id)
        {
            return SendInteractionEventAsync("upload_aborted", id);
        }

        /// <summary>
        /// A null or empty id is replaced with "-" so the segment is still present: a null id with
        /// remote true yields project/removed/-/remote/True.
        /// </summary>
        public Task SendRemoveProjectInteractionEventAsync(string id, bool remote)
        {
            return SendInteractionEventAsync("project/removed", string.IsNullOrEmpty(id) ? "-" : id, "remote", remote);
        }

        /// <summary>
        /// One method covers both states by choosing the path, with no parameters appended.
        /// </summary>
        public Task SendVideoPlaybackInteractionEventAsync(bool play)
        {
            return SendInteractionEventAsync(play ? "video/play" : "video/stop");
        }

        public Task SendVideoSetFrameInteractionEventAsync(int targetFrame)
        {
            return SendInteractionEventDelayedAsync("video/set_frame", targetFrame);
        }

        public Task SendVideoSetDistanceInteractionEventAsync(int targetDistance)
        {
            return SendInteractionEventDelayedAsync("video/set_distance", targetDistance);
        }

        public Task SendVideoSpeedInteractionEventAsync(int ratio)
        {
            return SendInteractionEventDelayedAsync("video/speed", ratio);
        }

        /// <summary>
        /// Quality changes go through the immediate sender, while speed and frame changes above use
        /// the delayed one.
        /// </summary>
        public Task SendVideoQualityInteractionEventAsync(int qualityIndex)
        {
            return SendInteractionEventAsync("video/quality", qualityIndex);
        }

        public Task SendCutStartSetPositionInteractionEventAsync(int frame)
        {
            return SendInteractionEventAsync("video/cut/set_start", frame);
        }

        public Task SendCutFinishSetPositionInteractionEventAsync(int frame)
        {
            return SendInteractionEventAsync("video/cut/set_finish", frame);
        }

        public Task SendCutAddInteractionEventAsync(int frame)
        {
            return SendInteractionEventAsync("video/cut/add/create", frame);
        }

        public Task SendCutAddDeleteInteractionEventAsync(int frame)
        {
            return SendInteractionEventAsync("video/cut/add/delete", frame);
        }

        /// <summary>
        /// The float distance is cast to int, which truncates toward zero: 152.9 becomes 152 and
        /// -0.5 becomes 0.
        /// </summary>
        public Task SendStartFinishSetStartInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("start_finish/set_start", (int)distance);
        }

        public Task SendStartFinishSetFinishInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("start_finish/set_finish", (int)distance);
        }

        /// <summary>
        /// Keys and values alternate in the parameter list. With screen "editor", name "S1" and
        /// distance 250.6, the interaction id is editor/split/create/name/S1/distance/250 and the
        /// UI id is editor/split/create.
        /// </summary>
        public Task SendSplitAddInteractionEventAsync(string name, float distance)
        {
            return SendInteractionEventAsync("split/create", "name", name, "distance", (int)distance);
        }
        
        public Task SendSplitRemovedInteractionEventAsync(string name, float distance)
        {
            return SendInteractionEventAsync("split/removed", "name", name, "distance", (int)distance);
        }

        public Task SendSplitRenameInteractionEventAsync(string oldName, string newName, float distance)
        {
            return SendInteractionEventDelayedAsync("split/rename", "old_name", oldName, "newName", newName, "distance",
                (int)distance);
        }

        public Task SendLaneDefinitionAddKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lane_definition/add_key", "distance", (int)distance);
        }

        public Task SendLaneDefinitionDeleteKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lane_definition/delete_key", "distance", (int)distance);
        }

        public Task SendLaneDefinitionEditKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventDelayedAsync("lane_definition/edit_key", "distance", (int)distance);
        }

        /// <summary>
        /// The bool is mapped to the words left or right rather than appended as True/False.
        /// </summary>
        public Task SendTrafficDirectionInteractionEventAsync(bool left)
        {
            return SendInteractionEventAsync("lane_definition/left_hand", "side", left ? "left" : "right");
        }

        public Task SendVisibilityAddMainKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("visibility/add/main_key", "distance", (int)distance);
        }

        public Task SendVisibilityDeleteMainKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("visibility/delete/main_key", "distance", (int)distance);
        }

        /// <summary>
        /// Distance is truncated to int, but both visibility values stay floats and appear in the
        /// id with their decimal digits.
        /// </summary>
        public Task SendVisibilityEditMainKeyInteractionEventAsync(
            float visibilityBefore,
            float visibilityNaw,
            float distance)
        {
            return SendInteractionEventDelayedAsync("visibility/edit/main_key", "distance",
                (int)distance, "visibilityBefore", visibilityBefore, "visibilityNaw", visibilityNaw);
        }

        public Task SendLightningAddMainKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lightning/add/main_key", "distance", (int)distance);
        }

        public Task SendLightningDeleteMainKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lightning/delete/main_key", "distance", (int)distance);
        }

        public Task SendLightningEditMainKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventDelayedAsync("lightning/edit/main_key", "distance", (int)distance);
        }

        public Task SendLightningAddDirectionKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lightning/add/direction_key", "distance", (int)distance);
        }

        public Task SendLightningDeleteDirectionKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lightning/delete/direction_key", "distance", (int)distance);
        }

        public Task SendLightningEditDirectionKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventDelayedAsync("lightning/edit/direction_key", "distance", (int)distance);
        }

        public Task SendLightningAddShadingKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lightning/add/shading_key", "distance", (int)distance);
        }

        public Task SendLightningDeleteShadingKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventAsync("lightning/delete/shading_key", "distance", (int)distance);
        }

        public Task SendLightningEditShadingKeyInteractionEventAsync(float distance)
        {
            return SendInteractionEventDelayedAsync("lightning/edit/shading_key", "distance", (int)distance);
        }

        public Task SendModelAddInteractionEventAsync(float distance, string name, string type)
        {
            return SendInteractionEventAsync("model/add", "distance", (int)distance, "name", name,
                "type", type);
        }

        /// <summary>
        /// types is a single caller-built string appended as one segment, after count.
        /// </summary>
        public Task SendModelRemoveInteractionEventAsync(int count, string types)
        {
            return SendInteractionEventAsync("model/remove", "count", count, "types", types);
        }

        public Task SendModelDuplicateInteractionEventAsync(int count, string types)
        {
            return SendInteractionEventAsync("model/duplicate", "count", count, "types", types);
        }

        /// <summary>
        /// count defaults to 1 so callers can omit it; the value is still written into the id, as
        /// in model/move/count/1.
        /// </summary>
        public Task SendModelMoveInteractionEventAsync(int count = 1)
        {
            return SendInteractionEventDelayedAsync("model/move", "count", count);
        }

        public Task SendModelDistanceInteractionEventAsync(int count = 1)
        {
            return SendInteractionEventDelayedAsync("model/distance", "count", count);
        }

        public Task SendModelRotateInteractionEventAsync(int count = 1)
        {
            return SendInteractionEventDelayedAsync("model/rotate", "count", count);
        }

        public Task SendModelScaleInteractionEventAsync(int count = 1)
        {
            return SendInteractionEventDelayedAsync("model/scale", "count", count);
        }

        public Task SendModelFlipInteractionEventAsync(int count)
        {
            return SendInteractionEventAsync("model/flip", "count", count);
        }

        public Task SendModelAlignToGroundInteractionEventAsync(int count)
        {
            return SendInteractionEventAsync("model/align_to_ground", "count", count);
        }

        public Task SendModelAlignToRowInteractionEventAsync(int count)
        {
            return SendInteractionEventAsync("model/align_to_row", "count", count);
        }

        public Task SendModelReplaceInteractionEventAsync(int count)
        {
            return SendInteractionEventAsync("model/replace", "count", count);
        }

        /// <summary>
        /// No parameters, so the interaction id is just the screen prefix and path.
        /// </summary>
        public Task SendModelConfirmButtonInteractionEventAsync()
        {
            return SendInteractionEventAsync("model/confirm_button");
        }

        public Task SendModelTrashcanButtonInteractionEventAsync()
        {
            return SendInteractionEventAsync("model/trashcan_button");
        }

        public Task SendRightColumnTabInteractionEventAsync(string name)
        {
            return SendInteractionEventAsync("right_column_tab", "name", name);
        }

        /// <summary>
        /// Goes through the delayed sender, carrying the count as a keyed parameter.
        /// </summary>
        public Task SendModelSelectionChangedInteractionEventAsync(int count)
        {
            return SendInteractionEventDelayedAsync("model/selection_changed", "count", count);
        }

        public Task SendModelInRideMessageEditedInteractionEventAsync()
        {
            return SendInteractionEventDelayedAsync("model/in_ride_message_edited");
        }

        public Task SendHeightProfileNormalizationInteractionEventAsync(int value)
        {
            return SendInteractionEventDelayedAsync("height_profile/normalization", "value", value);
        }

        public Task SendHeightProfileSelectInteractionEventAsync()
        {
            return SendInteractionEventDelayedAsync("height_profile/select");
        }

        public Task SendHeightProfileToolInteractionEventAsync(string toolType, bool reversed)
        {
            // Both the tool type and the reversed flag are appended; the bool appears as True or
            // False.
            return SendInteractionEventDelayedAsync("height_profile/tool", "type", toolType, "reversed", reversed);
        }

        public Task SendHeightProfileChangeClampTargetInteractionEventAsync(string targetProfile)
        {
            return SendInteractionEventAsync("height_profile/change_clamp_target", "profile_name", targetProfile);
        }

        public Task SendHeightProfileShowInteractionEventAsync(string name, bool show)
        {
            return SendInteractionEventAsync("height_profile/show_trajectory", "profile_name", name, "show", show);
        }

        public Task SendHeightProfileLockPositionInteractionEventAsync(bool enabled)
        {
            return SendInteractionEventAsync("height_profile/lock_position", "enabled", enabled);
        }

        public Task SendHeightProfileResetInteractionEventAsync()
        {
            return SendInteractionEventAsync("height_profile/reset");
        }

        /// <summary>
        /// Width and height form a single segment: 1920 and 1080 give resolution/1920x1080.
        /// </summary>
        public Task SendSummaryInsertThumbnailInteractionEventAsync(int width, int height)
        {
            return SendInteractionEventAsync("summary/insert_thumbnail", "resolution", $"{width}x{height}");
        }

        public Task SendSummarySubmitInteractionEventAsync(bool success)
        {
            // The bool is turned into the word success or failed.
            return SendInteractionEventAsync("summary/submit", "success", success ? "success" : "failed");
        }

        public Task SendSummaryAccessibilityInteractionEventAsync(string accessType)
        {
            return SendInteractionEventAsync("summary/access", "type", accessType);
        }

        /// <summary>
        /// Builds screen/path/p1/p2/… and skips the screen prefix when it is null or empty. Each
        /// parameter is turned into text and joined with "/", and a null element gives an empty
        /// segment. With no screen, path "video/speed" and parameter 2, the result is
        /// video/speed/2.
        /// </summary>
        private string CreateInteractionId(string path, object[] parameters)
        {
            var result = string.IsNullOrEmpty(currentScreenName)
                ? path
                : $"{currentScreenName}/{path}";

            // Skipped when there are no parameters, so the id gets no trailing slash.
            if (parameters.Any())
            {
                result += $"/{string.Join("/", parameters)}";
            }

            return result;
        }

        /// <summary>
        /// Stores name as the new prefix before sending, so it applies to later interactions even
        /// if this send fails. Each screen view gets a fresh Guid, and the component type defaults
        /// to Screen.
        /// </summary>
        public async Task SendScreenViewEventAsync(string name,
            AnalyticsComponentType type = AnalyticsComponentType.Screen)
        {
            currentScreenName = name;

            await analyticEventManager.CreateEventDataCollector<ScreenViewAnalyticsEventDataCollector>()
                .WithId(Guid.NewGuid())
                .WithName(name)
                .WithType(type)
                .SendAsync();
        }

        /// <summary>
        /// Joins screen name and path with "/", dropping whichever is empty. Screen "summary" with
        /// path "submit" gives summary/submit, no screen gives submit, and an empty path gives
        /// summary alone.
        /// </summary>
        private string CreateUiId(string basePath)
        {
            var result = currentScreenName ?? string.Empty;

            if (!string.IsNullOrEmpty(basePath))
            {
                if (string.IsNullOrEmpty(result))
                {
                    result = basePath;
                }
                else
                {
                    result = $"{result}/{basePath}";
                }
            }

            return result;
        }
    }
}
