/*
 * Stores named string settings in a single table keyed by name without regard to case.
 * CreateTablesAsync must run before Get or SetAsync, since both assume the FreedomSetting table
 * exists. Get reads synchronously and returns null when no row matches. SetAsync overwrites any
 * existing row with the same name.
 */
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Object;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class FreedomSettingsDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Name is the primary key with NOCASE collation, so "Theme" and "theme" count as the same
        /// setting, and Value may be null.
        /// </summary>
        private const string FreedomSettingDdl = @"CREATE TABLE IF NOT EXISTS 'FreedomSetting' (
'Name' varchar NOT NULL PRIMARY KEY COLLATE NOCASE,
'Value' varchar);";

        internal FreedomSettingsDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// IF NOT EXISTS makes repeated calls harmless, so this can run at every start.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = FreedomSettingDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the FreedomSetting. Returns null if not found.
        /// </summary>
        /// <param name="settingName"></param>
        /// <returns></returns>
        public FreedomSetting Get(string settingName)
        {
            using var command = _connection.CreateCommand();

            command.CommandText = "SELECT Name, Value FROM FreedomSetting WHERE Name = @name COLLATE NOCASE;";
            command.AddParameter("@name", settingName);

            using var reader = command.ExecuteReader();

            // No matching row means the setting was never stored, so null is returned rather than
            // an empty setting.
            if (!reader.Read())
            {
                return null;
            }

            // Value is a nullable column, so IsDBNull is checked first and a stored database null
            // comes back as a null Value.
            return new FreedomSetting() { Name = reader.GetString(0), Value = reader.IsDBNull(1) ? null : reader.GetString(1) };
        }

        public async Task SetAsync(string settingName, string value)
        {
            using var command = _connection.CreateCommand();

            // Replace a existing record.
            command.CommandText = "REPLACE INTO FreedomSetting (Name, Value) VALUES (@name, @value);";
            // Because of the NOCASE key, REPLACE removes any row whose name matches ignoring case;
            // setting "theme" after "Theme" leaves one row named "theme".
            command.AddParameter("@name", settingName);
            command.AddParameter("@value", value.AsDbNull());
            await command.ExecuteNonQueryAsync();
        }
    }
}
