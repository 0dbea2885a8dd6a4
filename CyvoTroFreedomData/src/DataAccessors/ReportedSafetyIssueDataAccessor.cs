/*
 * Persists reported safety issues in a six-column SQLite table. Issues are written one at a time
 * with REPLACE and read back all together by ordinal through FromDataReader. CreateTablesAsync
 * must have run before either call, and each call makes its own command from the shared
 * connection.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models.Safety;
using Cyvotro.Common.Extensions.Data;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class ReportedSafetyIssueDataAccessor : ICreateTables
    {
        readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// Id is COLLATE NOCASE, so Ids differing only in case are treated as the same key. IF NOT
        /// EXISTS leaves an already created table untouched.
        /// </summary>
        const string ReportedSafetyIssueDdl = @"CREATE TABLE IF NOT EXISTS 'ReportedSafetyIssue' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ChateauUserId' varchar(36) COLLATE NOCASE ,
'Date' datetime ,
'Latitude' float ,
'Longitude' float ,
'Issue' varchar );";

        internal ReportedSafetyIssueDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = ReportedSafetyIssueDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<ReportedSafetyIssue>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();

            command.CommandText = "select * from ReportedSafetyIssue;";

            await using var reader = await command.ExecuteReaderAsync();
            // The whole result is copied into a list before the reader and command are disposed;
            // with no rows the list is empty.
            return await FromDataReader(reader);
        }

        static async Task<List<ReportedSafetyIssue>> FromDataReader(DbDataReader reader)
        {
            var list = new List<ReportedSafetyIssue>();
            while (await reader.ReadAsync())
            {
                // Ordinals 0 to 5 follow the DDL order. Latitude and Longitude are read as doubles
                // here, whereas the open-ended line accessors read their float columns through the
                // decimal helper. Issue uses the plain GetString, so the mapping expects text in
                // that column.
                var item = new ReportedSafetyIssue
                {
                    Id = reader.GetGuid(0),
                    ChateauUserId = reader.GetGuid(1),
                    Date = reader.GetDateTime(2),
                    Latitude = reader.GetNullableDouble(3),
                    Longitude = reader.GetNullableDouble(4),
                    Issue = reader.GetString(5),
                };
                list.Add(item);
            }
            return list;
        }

        public async Task InsertOrUpdateAsync(ReportedSafetyIssue reportedIssue)
        {
            await using var command = _connection.CreateCommand();
            // REPLACE overwrites the whole row when the Id already exists, including in a
            // different letter case, and inserts it otherwise.
            command.CommandText = "REPLACE INTO ReportedSafetyIssue (Id, ChateauUserId, Date, Latitude, Longitude, Issue) VALUES (@Id, @ChateauUserId, @Date, @Latitude, @Longitude, @Issue);";

            command.AddParameter("@Id", reportedIssue.Id);
            command.AddParameter("@ChateauUserId", reportedIssue.ChateauUserId);
            command.AddParameter("@Date", reportedIssue.Date);
            command.AddParameter("@Latitude", reportedIssue.Latitude);
            command.AddParameter("@Longitude", reportedIssue.Longitude);
            command.AddParameter("@Issue", reportedIssue.Issue);

            await command.ExecuteNonQueryAsync();
        }

    }
}
