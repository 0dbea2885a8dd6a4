/*
 * Stores deviation records in a SQLite table and reads them back, all through the one connection
 * the class is given. CreateTablesAsync creates the table if it is missing and must run before the
 * other calls can find it. GetAllAsync loads every row into a list by column position, and
 * InsertOrUpdateAsync writes one record, keyed by Id.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Reads and writes the deviations technicians logged in the OGIDeviation table.
    /// </summary>
    public class OgiDeviationDataAccessor : ICreateTables
    {
        /// <summary>
        /// Each method makes its own command on this shared connection and disposes of it with
        /// await using.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        internal OgiDeviationDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Because of COLLATE NOCASE, Ids that differ only in letter case count as the same key, so
        /// REPLACE overwrites one with the other.
        /// </summary>
        private const string OgiDeviationDdl =
            @"CREATE TABLE IF NOT EXISTS 'OGIDeviation' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'TechId' varchar(36) COLLATE NOCASE ,
'DeviationText' varchar ,
'Timestamp' date );";

        /// <summary>
        /// IF NOT EXISTS lets this run on every start without error, but an existing table keeps
        /// its old columns.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = OgiDeviationDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<OGIDeviation>> GetAllAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            // select * returns columns in the table's declared order, which the ordinals 0 to 3 in
            // FromDataReader depend on.
            command.CommandText = "select * from OGIDeviation;";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// DeviationText is read with GetString, which throws on NULL, so each row is expected to
        /// have text.
        /// </summary>
        private static async Task<List<OGIDeviation>> FromDataReader(DbDataReader reader)
        {
            var ogiDeviations = new List<OGIDeviation>();
            // An empty table gives an empty list, not null.
            while (await reader.ReadAsync())
            {
                var ogiDeviation = new OGIDeviation
                {
                    Id = reader.GetGuid(0),
                    TechId = reader.GetGuid(1),
                    DeviationText = reader.GetString(2),
                    Timestamp = reader.GetDateTime(3)
                };
                ogiDeviations.Add(ogiDeviation);
            }
            return ogiDeviations;
        }

        public async Task InsertOrUpdateAsync(OGIDeviation deviation)
        {
            await using SqliteCommand command = _connection.CreateCommand();
            // REPLACE makes saving the same Id again overwrite the earlier deviation instead of
            // adding a second row.
            command.CommandText = @"REPLACE INTO OGIDeviation (Id, TechId, DeviationText, Timestamp) 
VALUES (@Id, @TechId, @DeviationText, @Timestamp);";
            // Each value is bound to the @ placeholder of the same name, so no value is written
            // into the SQL text.
            command.AddParameter("@Id", deviation.Id);
            command.AddParameter("@TechId", deviation.TechId);
            command.AddParameter("@DeviationText", deviation.DeviationText);
            command.AddParameter("@Timestamp", deviation.Timestamp);
            await command.ExecuteNonQueryAsync();
        }
    }
}
