/*
 * Keeps settings in one SQLite table, where each row holds a pair of names, a string value and a
 * free-text type name that readers use to convert that value. All methods share the one injected
 * connection wrapper, and the table must exist (through CreateTablesAsync) before any read or
 * write. Writes go either through a batched insert inside one transaction or through a single-row
 * REPLACE. Reads return whole rows, a map from secondary name to value, or one value converted to
 * a caller-chosen type. Most reads and the upsert come as async and blocking pairs with identical
 * SQL.
 */
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Implements ICreateTables through CreateTablesAsync; the constructor is internal, so only
    /// code in this assembly can build an accessor around a connection.
    /// </summary>
    public class SimpleSettingDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Id is a text primary key compared with NOCASE, so two ids that differ only in letter
        /// case collide. The name columns carry no unique constraint, so several rows may share one
        /// PrimaryName/SecondaryName pair. IF NOT EXISTS lets repeated calls leave an existing
        /// table, whatever its shape, untouched.
        /// </summary>
        private const string SimpleSettingsDdl = "CREATE TABLE IF NOT EXISTS 'SimpleSetting' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'PrimaryName' varchar ,\r\n'SecondaryName' varchar ,\r\n'Value' varchar ,\r\n'Type' varchar );";

        internal SimpleSettingDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Runs only the DDL and does not open the connection itself, unlike InsertAllAsync.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = SimpleSettingsDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(List<SimpleSetting> settings)
        {
            // The connection is opened first because BeginTransaction needs an open connection.
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO SimpleSetting (Id, PrimaryName, SecondaryName, Value, Type) VALUES (@Id, @PrimaryName, @SecondaryName, @Value, @Type);";
            command.Transaction = transaction;

            // Each parameter is created once and only its Value is reassigned per row, so one
            // prepared command serves every setting in the batch.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);

            var primaryName = command.CreateParameter();
            primaryName.ParameterName = "@PrimaryName";
            command.Parameters.Add(primaryName);

            var secondaryName = command.CreateParameter();
            secondaryName.ParameterName = "@SecondaryName";
            command.Parameters.Add(secondaryName);

            var value = command.CreateParameter();
            value.ParameterName = "@Value";
            command.Parameters.Add(value);

            var type = command.CreateParameter();
            type.ParameterName = "@Type";
            command.Parameters.Add(type);

            // An empty list commits an empty transaction. If any insert throws, for example on a
            // duplicate Id, control leaves before Commit and the transaction is disposed
            // uncommitted, so no row from the batch is kept.
            foreach (var setting in settings)
            {
                id.Value = setting.Id;
                primaryName.Value = setting.PrimaryName.AsDbNull();
                secondaryName.Value = setting.SecondaryName.AsDbNull();
                value.Value = setting.Value.AsDbNull();
                type.Value = setting.Type.AsDbNull();
                await command.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        public async Task<List<SimpleSetting>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            // The select * column order (Id, PrimaryName, SecondaryName, Value, Type) must match
            // the DDL, because FromDataReaderAsync reads the columns by position.
            command.CommandText = @"select * from SimpleSetting;";
            await using var reader = await command.ExecuteReaderAsync();

            return await FromDataReaderAsync(reader);
        }



        public async Task<List<SimpleSetting>> GetAllAsync(string primaryName)
        {
            await using var command = _connection.CreateCommand();
            // NOCASE makes "Audio" match "audio". SQLite's NOCASE folds only ASCII letters.
            command.CommandText = @"select * from SimpleSetting where PrimaryName = @primaryName COLLATE NOCASE;";
            var primaryNameParameter = command.CreateParameter();
            primaryNameParameter.ParameterName = "@primaryName";
            primaryNameParameter.Value = primaryName;
            command.Parameters.Add(primaryNameParameter);

            await using var reader = await command.ExecuteReaderAsync();

            return await FromDataReaderAsync(reader);
        }



        public async Task<SimpleSetting> GetAsync(string primaryName, string secondaryName)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select * from SimpleSetting where PrimaryName = @primaryName COLLATE NOCASE and SecondaryName = @secondaryName COLLATE NOCASE;";

            var primaryNameParameter = command.CreateParameter();
            primaryNameParameter.ParameterName = "@primaryName";
            primaryNameParameter.Value = primaryName;
            command.Parameters.Add(primaryNameParameter);

            var secondaryNameParameter = command.CreateParameter();
            secondaryNameParameter.ParameterName = "@secondaryName";
            secondaryNameParameter.Value = secondaryName;
            command.Parameters.Add(secondaryNameParameter);

            await using var reader = await command.ExecuteReaderAsync();

            // When no row matches, the method returns a new setting that is not stored, carrying
            // the requested names; Id, Value and Type keep their defaults. If several rows match,
            // only the first one the reader yields is returned.
            if (!await reader.ReadAsync())
            {
                return new SimpleSetting() { PrimaryName = primaryName, SecondaryName = secondaryName };
            }

            return new SimpleSetting()
            {
                Id = reader.GetGuid(0),
                PrimaryName = reader.GetStringOrDefault(1),
                SecondaryName = reader.GetStringOrDefault(2),
                Value = reader.GetStringOrDefault(3),
                Type = reader.GetStringOrDefault(4),
            };
        }

        /// <summary>
        /// Blocking counterpart of GetAsync, with the same SQL, the same miss result and the same
        /// first-row rule.
        /// </summary>
        public SimpleSetting Get(string primaryName, string secondaryName)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"select * from SimpleSetting where PrimaryName = @primaryName COLLATE NOCASE and SecondaryName = @secondaryName COLLATE NOCASE;";

            var primaryNameParameter = command.CreateParameter();
            primaryNameParameter.ParameterName = "@primaryName";
            primaryNameParameter.Value = primaryName;
            command.Parameters.Add(primaryNameParameter);

            var secondaryNameParameter = command.CreateParameter();
            secondaryNameParameter.ParameterName = "@secondaryName";
            secondaryNameParameter.Value = secondaryName;
            command.Parameters.Add(secondaryNameParameter);

            using var reader = command.ExecuteReader();

            if (!reader.Read())
            {
                return new SimpleSetting() { PrimaryName = primaryName, SecondaryName = secondaryName };
            }

            return new SimpleSetting()
            {
                Id = reader.GetGuid(0),
                PrimaryName = reader.GetStringOrDefault(1),
                SecondaryName = reader.GetStringOrDefault(2),
                Value = reader.GetStringOrDefault(3),
                Type = reader.GetStringOrDefault(4),
            };
        }

        /// <summary>
        /// The keys are SecondaryName values from rows under the given primary name. The query
        /// ignores letter case, but the dictionary uses the default case-sensitive comparer, so
        /// lookups into the result are case-sensitive.
        /// </summary>
        public Dictionary<string, string> GetSettingsDictionary(string primaryName)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"select SecondaryName, Value from SimpleSetting where PrimaryName = @primaryName COLLATE NOCASE;";
            var primaryNameParameter = command.CreateParameter();
            primaryNameParameter.ParameterName = "@primaryName";
            primaryNameParameter.Value = primaryName;
            command.Parameters.Add(primaryNameParameter);

            using var reader = command.ExecuteReader();

            var settings = new Dictionary<string, string>();
            while (reader.Read())
            {
                // Dictionary.Add throws if two rows share the same SecondaryName spelling. The key
                // is read with GetString rather than GetStringOrDefault, since a null
                // SecondaryName could not serve as a key.
                settings.Add(reader.GetString(0), reader.GetStringOrDefault(1));
            }

            return settings;
        }

        public async Task<T> GetSettingValueAsync<T>(string primaryName, string secondaryName)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select Value, Type from SimpleSetting where PrimaryName = @primaryName COLLATE NOCASE and SecondaryName = @secondaryName COLLATE NOCASE;";

            var primaryNameParameter = command.CreateParameter();
            primaryNameParameter.ParameterName = "@primaryName";
            primaryNameParameter.Value = primaryName;
            command.Parameters.Add(primaryNameParameter);

            var secondaryNameParameter = command.CreateParameter();
            secondaryNameParameter.ParameterName = "@secondaryName";
            secondaryNameParameter.Value = secondaryName;
            command.Parameters.Add(secondaryNameParameter);

            await using var reader = await command.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
            {
                // A miss returns default(T), meaning 0 for int, false for bool and null for
                // string, so callers cannot tell a missing setting from a stored zero or false.
                return default;
            }

            var value = reader.GetStringOrDefault(0);
            var type = reader.GetStringOrDefault(1);

            // The stored string is converted to the type named in the Type column, and the boxed
            // result is then cast to T. Example: Value "42" with Type "Integer" gives a boxed int
            // 42, which casts to T = int; with T = long the unboxing cast throws
            // InvalidCastException. A null Value with a value type such as int makes ChangeType
            // throw. The parse uses the current culture.
            return (T)System.Convert.ChangeType(value, GetTypeFromString(type));
        }

        public T GetSettingValue<T>(string primaryName, string secondaryName)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"select Value, Type from SimpleSetting where PrimaryName = @primaryName COLLATE NOCASE and SecondaryName = @secondaryName COLLATE NOCASE;";

            var primaryNameParameter = command.CreateParameter();
            primaryNameParameter.ParameterName = "@primaryName";
            primaryNameParameter.Value = primaryName;
            command.Parameters.Add(primaryNameParameter);

            var secondaryNameParameter = command.CreateParameter();
            secondaryNameParameter.ParameterName = "@secondaryName";
            secondaryNameParameter.Value = secondaryName;
            command.Parameters.Add(secondaryNameParameter);

            using var reader = command.ExecuteReader();

            if (!reader.Read())
            {
                return default;
            }

            var value = reader.GetStringOrDefault(0);
            var type = reader.GetStringOrDefault(1);

            // Blocking counterpart of GetSettingValueAsync, with the same miss and conversion
            // rules.
            return (T)System.Convert.ChangeType(value, GetTypeFromString(type));
        }

        private System.Type GetTypeFromString(string stringType)
        {
            // Matching ignores case: "Bool" lowers to "bool" and yields typeof(bool). A null type
            // or an unlisted name such as "long" falls to string, so T must then be string or the
            // cast in the callers fails.
            switch (stringType?.ToLowerInvariant())
            {
                case "int":
                case "integer":
                    return typeof(int);
                case "boolean":
                case "bool":
                    return typeof(bool);
                case "decimal":
                    return typeof(decimal);
                case "double":
                    return typeof(double);
                case "date":
                case "datetime":
                    return typeof(System.DateTime);
                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// Reads every remaining row by column position and returns an empty list when there are
        /// none. GetGuid parses the text Id column. The reader stays open here, and each caller's
        /// using declaration disposes it.
        /// </summary>
        private static async Task<List<SimpleSetting>> FromDataReaderAsync(DbDataReader reader)
        {
            var settings = new List<SimpleSetting>();
            while (await reader.ReadAsync())
            {
                var setting = new SimpleSetting
                {
                    Id = reader.GetGuid(0),
                    PrimaryName = reader.GetStringOrDefault(1),
                    SecondaryName = reader.GetStringOrDefault(2),
                    Value = reader.GetStringOrDefault(3),
                    Type = reader.GetStringOrDefault(4),
                };
                // Rows are added in the order the reader yields them; there is no ORDER BY, so the
                // order is not guaranteed.
                settings.Add(setting);
            }
            return settings;
        }

        public async Task InsertOrUpdateAsync(SimpleSetting simpleSetting)
        {
            await using var command = _connection.CreateCommand();
            // REPLACE removes any row whose Id conflicts, ignoring case, and inserts the new one,
            // so it matches only on Id and not on the names. Saving a setting whose names already
            // exist under a different Id adds a second row for the same pair. Null-to-DBNull
            // handling is left to AddParameter, unlike the explicit AsDbNull calls in
            // InsertAllAsync.
            command.CommandText = @"REPLACE INTO SimpleSetting (Id, PrimaryName, SecondaryName, Value, Type) VALUES (@Id, @PrimaryName, @SecondaryName, @Value, @Type);";

            command.AddParameter("@Id", simpleSetting.Id);
            command.AddParameter("@PrimaryName", simpleSetting.PrimaryName);
            command.AddParameter("@SecondaryName", simpleSetting.SecondaryName);
            command.AddParameter("@Value", simpleSetting.Value);
            command.AddParameter("@Type", simpleSetting.Type);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Blocking counterpart of InsertOrUpdateAsync, with the same Id-only replace rule.
        /// </summary>
        public void InsertOrUpdate(SimpleSetting simpleSetting)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"REPLACE INTO SimpleSetting (Id, PrimaryName, SecondaryName, Value, Type) VALUES (@Id, @PrimaryName, @SecondaryName, @Value, @Type);";

            command.AddParameter("@Id", simpleSetting.Id);
            command.AddParameter("@PrimaryName", simpleSetting.PrimaryName);
            command.AddParameter("@SecondaryName", simpleSetting.SecondaryName);
            command.AddParameter("@Value", simpleSetting.Value);
            command.AddParameter("@Type", simpleSetting.Type);
            command.ExecuteNonQuery();
        }
    }
}
