/*
 * Keeps one status row per component ID, holding two flags, in a DorStatus table on the shared
 * connection. InsertAllAsync writes a whole list inside one transaction and reuses a single set of
 * parameters for every item. GetAsync reads one row back by component ID, or returns null when
 * none exists.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Data;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class DorStatusDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// ComponentId is the primary key with NOCASE collation, so a list that holds the same
        /// component twice fails on the second insert. Dor and Leak are integer columns that are
        /// read back as booleans.
        /// </summary>
        private const string DorStatusDdl = @"CREATE TABLE IF NOT EXISTS DorStatus (
'ComponentId' varchar(36) primary key not null COLLATE NOCASE ,
'Dor' integer ,
'Leak' integer );";

        internal DorStatusDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = DorStatusDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(List<DorStatus> dorStatus)
        {
            await _connection.OpenAsync();
            // All rows commit together. If any insert throws, for example on a duplicate
            // ComponentId, Commit is never reached and disposing the transaction undoes the
            // earlier rows too.
            await using var transaction = _connection.Connection.BeginTransaction();
            var insertCommand = _connection.CreateCommand();
            insertCommand.CommandText = @"INSERT INTO DorStatus (ComponentId, Dor, Leak) VALUES (@ComponentId, @Dor, @Leak);";
            insertCommand.Transaction = transaction;

            // The three parameters are created once, and only their values change per item. Each
            // ExecuteNonQueryAsync therefore sends the current item's values.
            var componentIdParameter = insertCommand.CreateParameter();
            componentIdParameter.ParameterName = "@ComponentId";
            insertCommand.Parameters.Add(componentIdParameter);

            var dorParameter = insertCommand.CreateParameter();
            dorParameter.ParameterName = "@Dor";
            insertCommand.Parameters.Add(dorParameter);

            var leakParameter = insertCommand.CreateParameter();
            leakParameter.ParameterName = "@Leak";
            insertCommand.Parameters.Add(leakParameter);

            // An empty list runs no inserts and commits an empty transaction.
            foreach (var status in dorStatus)
            {
                componentIdParameter.Value = status.ComponentId;
                dorParameter.Value = status.Dor;
                leakParameter.Value = status.Leak;

                await insertCommand.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        public async Task<DorStatus> GetAsync(Guid componentId)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"SELECT * FROM DorStatus WHERE ComponentId = @componentId;";
            command.AddParameter("@componentId", componentId);
            await using var reader = await command.ExecuteReaderAsync();
            // Read is called synchronously on a reader that was opened asynchronously. The method
            // returns null when no row matches the ID.
            if (!reader.Read())
            {
                return null;
            }

            // Ordinals 0 to 2 follow the DDL column order returned by SELECT *.
            var dorStatus = new DorStatus
            {
                ComponentId = reader.GetGuid(0),
                Dor = reader.GetBoolean(1),
                Leak = reader.GetBoolean(2),
            };
            return dorStatus;
        }
    }

}
