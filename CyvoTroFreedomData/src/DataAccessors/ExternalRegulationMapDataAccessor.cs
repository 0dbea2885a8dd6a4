/*
 * Creates and bulk-fills a SQLite table linking a component type and physical state to an external
 * regulation, with each id stored as case-insensitive text. CreateTablesAsync runs the table DDL.
 * InsertAllAsync opens the connection from the constructor, runs one reused parameterized INSERT
 * per item inside a single transaction, then commits.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class ExternalRegulationMapDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// IF NOT EXISTS makes repeated calls harmless. Because of NOCASE, two Ids that differ only
        /// in letter case count as duplicates of the primary key.
        /// </summary>
        private const string ExternalRegulationMapDdl = @"CREATE TABLE IF NOT EXISTS 'ExternalRegulationMap' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ComponentTypeId' varchar(36) COLLATE NOCASE ,
'PhysicalStateId' varchar(36) COLLATE NOCASE ,
'ExternalRegulationId' varchar(36) COLLATE NOCASE );";

        internal ExternalRegulationMapDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }
        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = ExternalRegulationMapDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(List<ExternalRegulationMap> externalRegulationMaps)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();

            command.CommandText = "INSERT INTO ExternalRegulationMap (Id, ComponentTypeId, PhysicalStateId, ExternalRegulationId) VALUES (@Id, @ComponentTypeId, @PhysicalStateId, @ExternalRegulationId);";
            // Microsoft.Data.Sqlite rejects commands on a connection with an open transaction
            // unless they are enlisted in it.
            command.Transaction = transaction;
            // The parameters are created once, and each row only changes their values.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var componentTypeId = command.CreateParameter();
            componentTypeId.ParameterName = "@ComponentTypeId";
            command.Parameters.Add(componentTypeId);
            var physicalStateId = command.CreateParameter();
            physicalStateId.ParameterName = "@PhysicalStateId";
            command.Parameters.Add(physicalStateId);
            var externalRegulationId = command.CreateParameter();
            externalRegulationId.ParameterName = "@ExternalRegulationId";
            command.Parameters.Add(externalRegulationId);
            
            foreach (var externalRegulationMap in externalRegulationMaps)
            {
                id.Value = externalRegulationMap.Id;
                componentTypeId.Value = externalRegulationMap.ComponentTypeId;
                physicalStateId.Value = externalRegulationMap.PhysicalStateId;
                externalRegulationId.Value = externalRegulationMap.ExternalRegulationId;

                // If any insert throws, for example on a duplicate Id, Commit is skipped and
                // disposing the transaction rolls back every earlier row. An empty list commits an
                // empty transaction.
                await command.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }
    }
}
