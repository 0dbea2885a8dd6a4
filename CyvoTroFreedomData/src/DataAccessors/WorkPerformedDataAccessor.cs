/*
 * Keeps work-performed entries in one SQLite table on the shared MobileDatabaseConnection, which
 * this class uses but never disposes. CreateTablesAsync creates the table only if it is missing
 * and must run before reads or inserts on a new database. GetAllAsync selects every row, and
 * FromDataReader maps each row by column position. InsertAsync adds one row through the
 * AddParameter extension.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class WorkPerformedDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// The column order Id, TechId, WorkPerformedDate, WorkPerformedId is what the ordinals 0
        /// to 3 in FromDataReader rely on, and the Guid columns ignore case through COLLATE NOCASE.
        /// </summary>
        private const string WorkPerformedDdl = @"CREATE TABLE IF NOT EXISTS 'WorkPerformed' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'TechId' varchar(36) COLLATE NOCASE ,
'WorkPerformedDate' datetime ,
'WorkPerformedId' varchar(36) COLLATE NOCASE );";

        internal WorkPerformedDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        #region DDL

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = WorkPerformedDdl;
            await command.ExecuteNonQueryAsync();
        }

        #endregion

        #region CRUD

        public async Task<List<WorkPerformed>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from WorkPerformed;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        private static async Task<List<WorkPerformed>> FromDataReader(DbDataReader reader)
        {
            var list = new List<WorkPerformed>();
            // All four columns are read with the non-nullable GetGuid and GetDateTime, unlike the
            // nullable readers used for unmonitored components; an empty table gives an empty
            // list.
            while (await reader.ReadAsync())
            {
                var item = new WorkPerformed()
                {
                    Id = reader.GetGuid(0),
                    TechId = reader.GetGuid(1),
                    WorkPerformedDate = reader.GetDateTime(2),
                    WorkPerformedId = reader.GetGuid(3),
                };
                list.Add(item);
            }

            return list;
        }

        public async Task InsertAsync(WorkPerformed workPerformed)
        {
            await using var command = _connection.CreateCommand();
            // Parameter names must match the @ placeholders in this text, and a duplicate Id
            // breaks the primary key so the insert fails.
            command.CommandText = $"INSERT INTO WorkPerformed (Id, TechId, WorkPerformedDate, WorkPerformedId) VALUES (@Id, @TechId, @WorkPerformedDate, @WorkPerformedId);";
            command.AddParameter("@Id", workPerformed.Id);
            command.AddParameter("@TechId", workPerformed.TechId);
            command.AddParameter("@WorkPerformedDate", workPerformed.WorkPerformedDate);
            command.AddParameter("@WorkPerformedId", workPerformed.WorkPerformedId);
            await command.ExecuteNonQueryAsync();
        }

        #endregion
    }
    
}
