/*
 * Keeps one process-wide settings provider in a static field; GetGlobalSettingsProvider returns
 * null until SetGlobalSettingsProvider is called, and each later call replaces the stored
 * provider.
 */
using Agent.Core.Logging;
using Formatting = Newtonsoft.Json.Formatting;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace Agent.Core.Settings
{
    public class ApplicationSettings
    {
        static ISettingsProvider _settingsProvider;

        public static void SetGlobalSettingsProvider(ISettingsProvider _sp)
        {
            ApplicationSettings._settingsProvider = _sp;
        }

        public static ISettingsProvider GetGlobalSettingsProvider()
        {
            return ApplicationSettings._settingsProvider;
        }
    }
}
