namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// Name and value settings of the app.
    /// </summary>
    public interface IFreedomSettingsRepository
    {
        event SettingChangedEventHandler SettingChanged;
        void SaveSetting(string name, string value);
        bool DoesSettingExist(string name);
        string GetSettingValue(string name);
    }
}
