/*
 * String names used for analytics: a low-memory event with its parameter keys, slash-separated
 * interaction paths grouped by editor area, two Snowplow event names, and shared Snowplow
 * parameter keys. All values are lowercase snake_case segments except IM-free paths; interaction
 * paths run from general area to specific action. Every member is a compile-time const, so
 * referencing assemblies copy the literal value at build time and must be rebuilt to see a changed
 * value.
 */
namespace Sydenor.Backend.AnalyticsNew
{
    public static class AnalyticConstants
    {
        /// <summary>
        /// Name of the low-memory event. The constants that follow are keys for the parameters it
        /// carries.
        /// </summary>
        public const string LowMemoryEvent = "low_memory";
        public const string DeviceNameParamName = "device_name";
        public const string DeviceModelParamName = "device_model";
        public const string MemoryAllocatedParam = "allocated";
        public const string MemoryMonoParam = "mono";
        public const string MemoryReservedParam = "reserved";
        /// <summary>
        /// From here down, the keys describe the device and its sessions. Their values carry no
        /// memory wording despite the Memory prefix in their names.
        /// </summary>
        public const string MemoryDeviceUniqueIdParam = "device_unique_id";
        public const string MemorySessionCountParam = "device_session_count";
        public const string MemorySessionTimeParam = "device_session_time";
        
        /// <summary>
        /// Interaction paths. Those in this first group are single segments, except
        /// project/removed, which already nests under project.
        /// </summary>
        public static class InteractionBasePath
        {
            public const string Redo = "redo";
            public const string Undo = "undo";
            public const string FilterViewMenu = "filter_view_menu";
            public const string AddFiles = "add_files";
            public const string AddFilesToProject = "add_files_to_project";
            public const string Zoom = "zoom";
            public const string Pan = "pan";
            public const string Submit = "submit";
            public const string UploadAborted = "upload_aborted";
            public const string ProjectRemoved = "project/removed";
            
            // Video
            public const string VideoPlay = "video/play";
            /// <summary>
            /// Playback and seeking paths under video. Seeking by frame and seeking by distance are
            /// kept as separate paths.
            /// </summary>
            public const string VideoStop = "video/stop";
            public const string VideoSetFrame = "video/set_frame";
            public const string VideoSetDistance = "video/set_distance";
            public const string VideoSpeed = "video/speed";
            public const string VideoQuality = "video/quality";

            // Video Cut
            public const string VideoCutSetStart = "video/cut/set_start";
            /// <summary>
            /// Setting cut markers sits directly under video/cut, while creating and deleting a cut
            /// both sit one level deeper under video/cut/add.
            /// </summary>
            public const string VideoCutSetFinish = "video/cut/set_finish";
            public const string VideoCutCreate = "video/cut/add/create";
            public const string VideoCutDelete = "video/cut/add/delete";

            // Start/Finish
            public const string StartFinishSetStart = "start_finish/set_start";
            public const string StartFinishSetFinish = "start_finish/set_finish";

            // Split
            public const string SplitCreate = "split/create";
            public const string SplitRemoved = "split/removed";
            public const string SplitRename = "split/rename";

            // Lane Definition
            public const string LaneDefinitionAddKey = "lane_definition/add_key";
            /// <summary>
            /// Lane definition puts the verb after the area, as in add_key, and left_hand records
            /// the driving-side toggle path.
            /// </summary>
            public const string LaneDefinitionDeleteKey = "lane_definition/delete_key";
            public const string LaneDefinitionEditKey = "lane_definition/edit_key";
            public const string LaneDefinitionLeftHand = "lane_definition/left_hand";

            // Visibility
            public const string VisibilityAddMainKey = "visibility/add/main_key";
            /// <summary>
            /// Visibility places the verb before the key kind, as in visibility/add/main_key,
            /// unlike the lane definition paths above.
            /// </summary>
            public const string VisibilityDeleteMainKey = "visibility/delete/main_key";
            public const string VisibilityEditMainKey = "visibility/edit/main_key";

            // Lightning
            public const string LightningAddMainKey = "lightning/add/main_key";
            /// <summary>
            /// Lighting paths are spelled lightning throughout. Main, direction and shading keys
            /// each get their own add, delete and edit triple.
            /// </summary>
            public const string LightningDeleteMainKey = "lightning/delete/main_key";
            public const string LightningEditMainKey = "lightning/edit/main_key";

            public const string LightningAddDirectionKey = "lightning/add/direction_key";
            public const string LightningDeleteDirectionKey = "lightning/delete/direction_key";
            public const string LightningEditDirectionKey = "lightning/edit/direction_key";
            
            public const string LightningAddShadingKey = "lightning/add/shading_key";
            public const string LightningDeleteShadingKey = "lightning/delete/shading_key";
            public const string LightningEditShadingKey = "lightning/edit/shading_key";

            // Models
            public const string ModelAdd = "model/add";
            /// <summary>
            /// Model editing paths, one per operation under model/.
            /// </summary>
            public const string ModelRemove = "model/remove";
            public const string ModelDuplicate = "model/duplicate";
            public const string ModelMove = "model/move";
            public const string ModelDistance = "model/distance";
            public const string ModelRotate = "model/rotate";
            public const string ModelScale = "model/scale";
            public const string ModelFlip = "model/flip";
            public const string ModelAlignToGround = "model/align_to_ground";
            public const string ModelAlignToRow = "model/align_to_row";
            public const string ModelReplace = "model/replace";
            public const string ModelConfirmButton = "model/confirm_button";
            public const string ModelTrashcanButton = "model/trashcan_button";
            /// <summary>
            /// Although it sits among the model paths, right_column_tab has no model/ prefix.
            /// </summary>
            public const string RightColumnTab = "right_column_tab";
            public const string ModelSelectionChanged = "model/selection_changed";
            public const string ModelInRideMessageEdited = "model/in_ride_message_edited";

            // Height Profile
            public const string HeightProfileNormalization = "height_profile/normalization";
            /// <summary>
            /// Height profile paths cover selection, tools, clamping, trajectory display, position
            /// locking and reset.
            /// </summary>
            public const string HeightProfileSelect = "height_profile/select";
            public const string HeightProfileTool = "height_profile/tool";
            public const string HeightProfileChangeClampTarget = "height_profile/change_clamp_target";
            public const string HeightProfileShowTrajectory = "height_profile/show_trajectory";
            public const string HeightProfileLockPosition = "height_profile/lock_position";
            public const string HeightProfileReset = "height_profile/reset";

            // Summary
            public const string SummaryInsertThumbnail = "summary/insert_thumbnail";
            /// <summary>
            /// Summary screen paths. summary/submit is distinct from the top-level submit path
            /// above.
            /// </summary>
            public const string SummaryNameEdited = "summary/name_edited";
            public const string SummaryDescriptionEdited = "summary/description_edited";
            public const string SummaryTryInRide = "summary/try_in_ride";
            public const string SummarySubmit = "summary/submit";
            public const string SummaryAccess = "summary/access";
        }

        /// <summary>
        /// Snowplow event names are flat snake_case words without slashes.
        /// </summary>
        public static class SnowplowEvents
        {
            public const string ProjectCreated = "project_created";
            public const string ProjectOpened = "project_opened";
        }

        public static class SnowplowParams
        {
            /// <summary>
            /// Parameter keys attached to Snowplow events. Type and Types are distinct keys, as are
            /// frame_left and frame_right.
            /// </summary>
            public const string Name = "name";
            public const string Id = "id";
            public const string Count = "count";
            public const string FrameLeft = "frame_left";
            public const string FrameRight = "frame_right";
            public const string Remote = "remote";
            public const string Jump = "jump";
            public const string Distance = "distance";
            public const string Success = "success";
            /// <summary>
            /// Success and failure are recorded under two separate keys rather than a single flag.
            /// </summary>
            public const string Failed = "failed";
            public const string Enabled = "enabled";
            public const string ProfileName = "profile_name";
            public const string Type = "type"; 
            public const string Types = "types"; 
            public const string Resolution = "resolution";
            public const string Value = "value"; 
        }
    }
}
