/*
 * Stores and reads maintenance attempt rows in SQLite through a shared MobileDatabaseConnection.
 * CreateTablesAsync creates the Attempt and AttemptHistory tables, and only Attempt is read or
 * written by the other methods here. GetAllAsync and GetByComponentIdAsync each run a "select *"
 * query and hand the reader to FromDataReader, which maps columns by position into Attempt
 * objects. InsertAllAsync writes a whole list inside one transaction, reusing a single
 * parameterised command for every row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Data;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class AttemptDataAccessor : ICreateTables
    {
        /// <summary>
        /// The column order here must match the ordinals used in FromDataReader, because reads use
        /// "select *" and positions 0 to 7. COLLATE NOCASE makes the Guid text columns compare
        /// without regard to letter case.
        /// </summary>
        public const string AttemptDdl = "CREATE TABLE IF NOT EXISTS 'Attempt' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'ComponentId' varchar(36) COLLATE NOCASE ,\r\n'TechnicianId' varchar(36) COLLATE NOCASE ,\r\n'DatePerformed' datetime ,\r\n'AttemptTypeId' varchar(36) COLLATE NOCASE ,\r\n'AttemptMethodId' varchar(36) COLLATE NOCASE ,\r\n'IsDirectedMaintenance' integer ,\r\n'AttemptBy' varchar );";
        public const string AttemptHistoryDdl = "CREATE TABLE IF NOT EXISTS 'AttemptHistory' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'Number' integer ,\r\n'ComponentId' varchar(36) COLLATE NOCASE ,\r\n'DatePerformed' datetime ,\r\n'AttemptedBy' varchar ,\r\n'AttemptTypeId' varchar(36) COLLATE NOCASE ,\r\n'AttemptMethodId' varchar(36) COLLATE NOCASE ,\r\n'ExtraOrdinaryAttempt' integer ,\r\n'AttemptComments' varchar ,\r\n'DirectedMaintenance' integer ,\r\n'DateCreated' datetime );";
        private readonly MobileDatabaseConnection _connection;

        internal AttemptDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Both statements use IF NOT EXISTS, so calling this again on an existing database leaves
        /// the tables and their rows untouched.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var attemptCommand = _connection.CreateCommand();
            attemptCommand.CommandText = AttemptDdl;
            await attemptCommand.ExecuteNonQueryAsync();
            await using var attemptHistoryCommand = _connection.CreateCommand();
            attemptHistoryCommand.CommandText = AttemptHistoryDdl;
            await attemptHistoryCommand.ExecuteNonQueryAsync();
        }

        public async Task<List<Attempt>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from Attempt;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Reads every remaining row of the reader, so an empty result gives an empty list rather
        /// than null. Reordering or inserting columns in AttemptDdl would shift these ordinals and
        /// map values into the wrong properties.
        /// </summary>
        private static async Task<List<Attempt>> FromDataReader(DbDataReader reader)
        {
            var attempts = new List<Attempt>();
            while (await reader.ReadAsync())
            {
                var newAttempt = new Attempt
                {
                    Id = reader.GetGuid(0),
                    ComponentId = reader.GetGuid(1),
                    TechnicianId = reader.GetGuid(2),
                    DatePerformed = reader.GetDateTime(3),
                    AttemptTypeId = reader.GetGuid(4),
                    AttemptMethodId = reader.GetGuid(5),
                    IsDirectedMaintenance = reader.GetBoolean(6),
                    AttemptBy = reader.GetStringOrDefault(7)
                };
                attempts.Add(newAttempt);
            }

            return attempts;
        }

        public async Task<List<Attempt>> GetByComponentIdAsync(Guid componentId)
        {
            await using var command = _connection.CreateCommand();
            // The id is passed as a parameter instead of being pasted into the SQL text, so its
            // value is never parsed as SQL.
            command.CommandText = @"select * from Attempt where ComponentId = @componentId;";
            var componentIdParameter = command.CreateParameter();
            componentIdParameter.ParameterName = "@componentId";
            componentIdParameter.Value = componentId;
            command.Parameters.Add(componentIdParameter);
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        public async Task InsertAllAsync(List<Attempt> attempts)
        {
            // The connection is opened before BeginTransaction, since a transaction can only be
            // started on an open connection.
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection!.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText =
                "INSERT INTO Attempt (Id, ComponentId, TechnicianId, DatePerformed, AttemptTypeId, AttemptMethodId, IsDirectedMaintenance, AttemptBy) VALUES (@Id, @ComponentId, @TechnicianId, @DatePerformed, @AttemptTypeId, @AttemptMethodId, @IsDirectedMaintenance, @AttemptBy);";
            // Microsoft.Data.Sqlite requires a command run on a connection with a pending
            // transaction to be assigned that transaction, otherwise execution fails.
            command.Transaction = transaction;
            // Each parameter is created once and kept in a local, so the loop below only swaps
            // values and the same command runs once per attempt.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var componentId = command.CreateParameter();
            componentId.ParameterName = "@ComponentId";
            command.Parameters.Add(componentId);
            var technicianId = command.CreateParameter();
            technicianId.ParameterName = "@TechnicianId";
            command.Parameters.Add(technicianId);
            var datePerformed = command.CreateParameter();
            datePerformed.ParameterName = "@DatePerformed";
            command.Parameters.Add(datePerformed);
            var attemptTypeId = command.CreateParameter();
            attemptTypeId.ParameterName = "@AttemptTypeId";
            command.Parameters.Add(attemptTypeId);
            var attemptMethodId = command.CreateParameter();
            attemptMethodId.ParameterName = "@AttemptMethodId";
            command.Parameters.Add(attemptMethodId);
            var isDirectedMaintenance = command.CreateParameter();
            isDirectedMaintenance.ParameterName = "@IsDirectedMaintenance";
            command.Parameters.Add(isDirectedMaintenance);
            var attemptBy = command.CreateParameter();
            attemptBy.ParameterName = "@AttemptBy";
            command.Parameters.Add(attemptBy);

            // With an empty list no rows are written, but the transaction is still begun and
            // committed.
            foreach (var attempt in attempts)
            {
                id.Value = attempt.Id;
                componentId.Value = attempt.ComponentId;
                technicianId.Value = attempt.TechnicianId;
                datePerformed.Value = attempt.DatePerformed;
                attemptTypeId.Value = attempt.AttemptTypeId;
                attemptMethodId.Value = attempt.AttemptMethodId;
                isDirectedMaintenance.Value = attempt.IsDirectedMaintenance;
                // A null Value on an ADO.NET parameter is not treated as SQL NULL, so a missing
                // AttemptBy is sent as DBNull.Value.
                attemptBy.Value = (object?)attempt.AttemptBy ?? DBNull.Value;

                await command.ExecuteNonQueryAsync();
            }

            // Commit is reached only after every insert succeeds. If any row throws, for example
            // on a duplicate Id against the primary key, the transaction is disposed uncommitted
            // and rolled back, so none of the batch is kept.
            transaction.Commit();
        }
    }
}
