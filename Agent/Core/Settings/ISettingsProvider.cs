namespace Agent.Core.Settings
{
    /// <summary>
    /// Stores the agent's settings, each named by its owner (the class that reads it) and its name.
    /// </summary>
    public interface ISettingsProvider
    {
        /// <summary>
        /// The stored value, or defaultValue when the setting has none.
        /// </summary>
        string GetSetting(string owner, string settingName, string defaultValue);

        void UpsertSetting(string owner, string settingName, string value);

        void UpdateSetting(string owner, string settingName, string value);

        void DeleteSetting(string owner, string settingName);

        Setting[] GetAllSettings();

        int GetVersion();
    }

    /// <summary>
    /// One stored setting; Serialized holds its SerializedSettings description as JSON.
    /// </summary>
    public class Setting
    {
        public string Owner { get; set; }
        public string AppSetting { get; set; }
        public string Value { get; set; }
        public string Serialized { get; set; }
    }

    /// <summary>
    /// The kind of value a setting holds, as SerializedSettings describes it.
    /// </summary>
    public enum SettingsDataType
    {
        String,
        Boolean,
        Numeric,
        List
    }
}
