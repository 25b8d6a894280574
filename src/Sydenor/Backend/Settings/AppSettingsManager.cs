/*
 * Keeps user settings in storage through the DAO and tells listeners about changes. Init runs
 * first: it writes defaults when Load returns null, or backfills fields missing from older saves.
 * Each Save or SaveIf reloads the stored copy, applies the caller's edit, writes it back and
 * publishes a change message on the UI thread.
 */
using System;
using Caliburn.Micro;
using JetBrains.Annotations;
using Logger = NLog.Logger;


namespace Sydenor.Backend.Settings
{
    [UsedImplicitly]
    public class AppSettingsManager : Storage.IDataEditable<AppSettingsData>
    {
        private readonly IEventAggregator messenger;
        private readonly AppSettingsDao dao;

        public AppSettingsManager(IEventAggregator messenger)
        {
            this.messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
            dao = new AppSettingsDao();
        }

        /// <summary>
        /// Init publishes no change message, even when it writes defaults or backfilled data.
        /// </summary>
        public void Init(AppSettingsData initialSettings = null)
        {
            var s = Load();

            if (s == null)
            {
                var defaultSettings = initialSettings ?? AppSettingsData.Defaults;
                InitObjects(defaultSettings);
                dao.Save(defaultSettings);
                return;
            }

            var changed = InitObjects(s);

            if (changed)
            {
                dao.Save(s);
            }
        }

        public void Save(Action<AppSettingsData> dataActions)
        {
            SaveIf(s =>
                {
                    dataActions(s);

                    return true;
                }
            );
        }

        /// <summary>
        /// When the delegate returns false, nothing is written or published, and any edits it made
        /// are dropped along with the reloaded copy.
        /// </summary>
        public void SaveIf(Func<AppSettingsData, bool> dataActionsFunc)
        {
            var settings = Load();
            if (dataActionsFunc(settings))
            {
                dao.Save(settings);

                messenger.PublishOnUIThread(new AppSettingsChangedMessage(settings));
            }
        }

        public AppSettingsData Load()
        {
            return dao.Load();
        }

        private static bool InitObjects(AppSettingsData data)
        {
            // initialize for backwards compability
            if (data.FloatingPanelsPosition == null)
            {
                // Defaults builds a fresh object, so this dictionary is not shared with any other
                // instance.
                data.FloatingPanelsPosition = AppSettingsData.Defaults.FloatingPanelsPosition;
                return true;
            }

            return false;
        }
    }
}
