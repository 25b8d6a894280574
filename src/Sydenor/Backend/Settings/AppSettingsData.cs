/*
 * A plain settings record that the DAO serializes as JSON; Defaults supplies the first-run values.
 */
using System.Collections.Generic;
using Sydenor.Backend.AR.Controller;
using SydenorLib.AR;

namespace Sydenor.Backend.Settings
{
    public class AppSettingsData
    {
        public string LoggedUserFirebaseUid;
        public string LoggedUserToken; //firebase token
        public string Lang;
        //AR Settings
        public int PreferredQuality;
        public bool CompactMenu;
        public string AppVersion;
        public Dictionary<FloatingPanelId, Vector2Data> FloatingPanelsPosition;
        public bool AdminGallery;
        public List<string> ModelsFavorites;

        /// <summary>
        /// Builds a new instance on each access, so callers can mutate the result without affecting
        /// later defaults. Login fields, Lang and AppVersion stay null.
        /// </summary>
        public static AppSettingsData Defaults => new AppSettingsData
        {
            PreferredQuality = ARVideoController.DefaultQualityIndex,
            CompactMenu = false,
            FloatingPanelsPosition = new Dictionary<FloatingPanelId, Vector2Data>(),
            AdminGallery = false,
            ModelsFavorites = new List<string>()
        };
    }
}
