namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// Raised after a setting is saved; an empty name with a null value means every setting may
    /// have changed.
    /// </summary>
    public delegate void SettingChangedEventHandler(string name, string value);
}
