/*
 * Persists named string settings as FreedomSetting rows and reports changes through the
 * SettingChanged event. SaveSetting raises the event with the saved name and value once its
 * connection has been disposed. Any PropertyChanged on the database settings raises the same event
 * with an empty name and a null value, rather than naming one setting.
 */
using System.ComponentModel;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.Repositories
{
    public class FreedomSettingsRepository : SqLiteRepository<FreedomSetting>, IFreedomSettingsRepository
    {
        public event SettingChangedEventHandler SettingChanged;
        public FreedomSettingsRepository(DatabaseSettings databaseSettings) : base(databaseSettings)
        {
            databaseSettings.PropertyChanged += DatabaseSettings_PropertyChanged;
        }

        private void DatabaseSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SettingChanged?.Invoke(string.Empty, null); // database has changed so just readd all the user settings
        }

        public void SaveSetting(string name, string value)
        {
            using (var connection = CreateConnection())
            {
                connection.InsertOrReplace(new FreedomSetting
                {
                    Name = name,
                    Value = value
                });
            }
            SettingChanged?.Invoke(name, value);
        }

        public bool DoesSettingExist(string name)
        {
            using (var connection = CreateConnection())
            {
                return connection.Any<FreedomSetting>(s => s.Name == name, false);
            }
        }

        /// <summary>
        /// Single with the name filter reads Value from the matching row; DoesSettingExist lets a
        /// caller check first when the name may be absent.
        /// </summary>
        public string GetSettingValue(string name)
        {
            using (var connection = CreateConnection())
            {
                return connection.Single<FreedomSetting>(s => s.Name == name, false).Value;
            }
        }
    }
}
