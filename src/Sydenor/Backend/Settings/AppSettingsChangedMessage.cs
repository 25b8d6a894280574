/*
 * Carries the settings object that SaveIf has just stored to listeners.
 */
namespace Sydenor.Backend.Settings
{
    public class AppSettingsChangedMessage
    {
        public AppSettingsData Data { get; private set; }


        public AppSettingsChangedMessage(AppSettingsData data)
        {
            Data = data;
        }
    }
}
