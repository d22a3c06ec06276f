namespace ZalteRio
{
    /// <summary>The settings as the logic reads and writes them (SettingsStore on the desktop):
    /// text values by key, with typed reads and an explicit save.</summary>
    public interface ISettings
    {
        string Get(string key, string def);
        void Set(string key, string value);
        bool GetBool(string key, bool def);
        int GetInt(string key, int def);
        void Save();
    }
}
