/*
 * Stores at most one safety notice per location unit in a local SQLite table keyed by
 * LocationUnitId, with an optional time it was last displayed. CreateTablesAsync creates the table
 * if it is absent. InsertAllAsync bulk-loads new rows in one transaction. InsertOrUpdateAsync
 * writes a single row, replacing any row with the same key. GetAsync reads a row back by key.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using Cyvotro.Common.Extensions.Data;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class LUnitSafetyNoticeDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        internal LUnitSafetyNoticeDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }
        /// <summary>
        /// The primary key makes LocationUnitId unique, and COLLATE NOCASE compares it
        /// case-insensitively, so GUID text that differs only in letter case counts as the same
        /// unit. The column order here fixes the ordinals 0 to 2 that GetAsync reads from select *.
        /// </summary>
        private const string LUnitSafetyNoticeDdl = "CREATE TABLE IF NOT EXISTS 'LUnitSafetyNotice' (\r\n" +
                                                    "'LocationUnitId' varchar(36) primary key not null COLLATE NOCASE ,\r\n" +
                                                    "'SafetyNotice' varchar ,\r\n" +
                                                    "'LastDisplayed' datetime );";

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = LUnitSafetyNoticeDdl;
            await command.ExecuteNonQueryAsync();
        }
        
        /// <summary>
        /// Inserts each LUnitSafetyNotice in a single transaction.
        /// </summary>
        public async Task InsertAllAsync(List<LUnitSafetyNotice> lUnitSafetyNotices)
        {
            // The connection is opened first because BeginTransaction on the underlying
            // SqliteConnection requires an open connection.
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO LUnitSafetyNotice (LocationUnitId, SafetyNotice, " +
                                  "LastDisplayed) VALUES (@LocationUnitId, @SafetyNotice," +
                                  " @LastDisplayed);";
            // The command must carry the pending transaction. Microsoft.Data.Sqlite refuses to
            // execute a command on a connection with an active transaction unless the command is
            // enlisted in it.
            command.Transaction = transaction;
            
            // The three parameters are created once, and only their values change per row, so the
            // same INSERT is reused for every notice.
            var locationUnitId = command.CreateParameter();
            locationUnitId.ParameterName = "@LocationUnitId";
            command.Parameters.Add(locationUnitId);
            var safetyNotice = command.CreateParameter();
            safetyNotice.ParameterName = "@SafetyNotice";
            command.Parameters.Add(safetyNotice);
            var lastDisplayed = command.CreateParameter();
            lastDisplayed.ParameterName = "@LastDisplayed";
            command.Parameters.Add(lastDisplayed);

            // A LocationUnitId already in the table, or repeated in the list, violates the primary
            // key and throws. The transaction is then disposed without Commit, so none of the
            // batch is kept.
            foreach (var notice in lUnitSafetyNotices)
            {
                locationUnitId.Value = notice.LocationUnitId;
                safetyNotice.Value = notice.SafetyNotice;
                // A missing LastDisplayed is bound as DBNull.Value so the column stores SQL NULL.
                lastDisplayed.Value = (object)notice.LastDisplayed ?? System.DBNull.Value;
                await command.ExecuteNonQueryAsync();
            }

            // Commit is reached only after every row has been inserted. An empty list commits an
            // empty transaction.
            transaction.Commit();
        }

        /// <summary>
        /// Expects 0 or 1 notice for the lunit id
        /// </summary>
        public async Task<LUnitSafetyNotice> GetAsync(System.Guid lunitId)
        {
            await using var command = _connection.CreateCommand();
            // LocationUnitId is the primary key, so at most one row matches and a single ReadAsync
            // is enough. The NOCASE collation matches the GUID regardless of letter case.
            command.CommandText = "select * from LUnitSafetyNotice where LocationUnitId = @lunitId;";
            command.AddParameter("@lunitId", lunitId);
            await using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return new LUnitSafetyNotice
                {
                    LocationUnitId = reader.GetGuid(0),
                    SafetyNotice = reader.GetString(1),
                    LastDisplayed = reader.GetNullableDateTime(2)
                };
            }

            // A unit with no stored notice yields null rather than an exception.
            return null;
        }

        /// <summary>
        /// Insert or update the LUnitSafetyNotice
        /// </summary>
        public async Task InsertOrUpdateAsync(LUnitSafetyNotice notice)
        {
            await using var command = _connection.CreateCommand();
            // REPLACE INTO deletes any existing row with the same LocationUnitId and inserts the
            // new one. Every column is overwritten, including LastDisplayed.
            command.CommandText = "REPLACE INTO LUnitSafetyNotice (LocationUnitId, SafetyNotice, " +
                                  "LastDisplayed) VALUES (@LocationUnitId, @SafetyNotice, @LastDisplayed);";
            command.AddParameter("@LocationUnitId", notice.LocationUnitId);
            command.AddParameter("@SafetyNotice", notice.SafetyNotice);
            command.AddParameter("@LastDisplayed", notice.LastDisplayed);
            await command.ExecuteNonQueryAsync();
        }
    }
}
