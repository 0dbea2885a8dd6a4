/*
 * Creates the ComponentExternalRegulation table and reads back rows that are flagged as deleted or
 * as new. GetDeletedAsync and GetNewAsync differ only in their WHERE clause. Both hand the reader
 * to FromDataReader, which maps the eleven columns by position into ComponentExternalRegulation
 * objects. IsNew and IsDeleted are integer columns that the queries compare against 1.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class ComponentExternalRegulationDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Column order here fixes the ordinals read in FromDataReader, from 0 Id through 10
        /// ChateauUserId. The ID columns use NOCASE, so their text comparisons ignore letter case.
        /// </summary>
        private const string ComponentExternalRegulationDdl = @"CREATE TABLE IF NOT EXISTS 'ComponentExternalRegulation' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ComponentId' varchar(36) COLLATE NOCASE ,
'ExternalRegulationId' varchar(36) COLLATE NOCASE ,
'DesignTypeId' varchar(36) COLLATE NOCASE ,
'ComplianceGroupId' varchar(36) COLLATE NOCASE ,
'ExemptionId' varchar(36) COLLATE NOCASE ,
'HistoricalStart' datetime ,
'HistoricalEnd' datetime ,
'IsNew' integer ,
'IsDeleted' integer ,
'ChateauUserId' varchar(36) COLLATE NOCASE );";

        internal ComponentExternalRegulationDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = ComponentExternalRegulationDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<ComponentExternalRegulation>> GetDeletedAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from ComponentExternalRegulation where IsDeleted = 1;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// A row counts as new only while IsNew is 1 and HistoricalEnd is still null, so a new row
        /// that already has an end date is left out.
        /// </summary>
        public async Task<List<ComponentExternalRegulation>> GetNewAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from ComponentExternalRegulation where IsNew = 1 and HistoricalEnd is null;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Reads asynchronously despite its name and returns an empty list when no rows match.
        /// </summary>
        private static async Task<List<ComponentExternalRegulation>> FromDataReader(DbDataReader reader)
        {
            var list = new List<ComponentExternalRegulation>();
            while (await reader.ReadAsync())
            {
                // Only ExemptionId, HistoricalEnd and ChateauUserId are read through nullable
                // getters. The other ID columns and HistoricalStart use the plain getters.
                var componentExternalRegulation = new ComponentExternalRegulation
                {
                    Id = reader.GetGuid(0),
                    ComponentId = reader.GetGuid(1),
                    ExternalRegulationId = reader.GetGuid(2),
                    DesignTypeId = reader.GetGuid(3),
                    ComplianceGroupId = reader.GetGuid(4),
                    ExemptionId = reader.GetNullableGuid(5),
                    HistoricalStart = reader.GetDateTime(6),
                    HistoricalEnd = reader.GetNullableDateTime(7),
                    IsNew = reader.GetBoolean(8),
                    IsDeleted = reader.GetBoolean(9),
                    ChateauUserId = reader.GetNullableGuid(10)
                };

                list.Add(componentExternalRegulation);
            }

            return list;
        }
    }
}
