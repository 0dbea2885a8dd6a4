/*
 * Stores emission points in one table on the shared connection. Each row holds an ID, IsNew and
 * IsDeleted flags, nullable component-type and parent GUIDs, codes, a description, a rank and a
 * type. InsertAllAsync writes any sequence inside one transaction and passes the nullable fields
 * through AsDbNull before binding them. Every read goes through ReadFromRow, which maps the ten
 * columns by position. FromDataReaderAsync serves GetNewAsync and GetAllAsync, and FromDataReader
 * serves the synchronous GetAll.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Handles all Emission Point data access tasks
    /// </summary>
    public class EmissionPointDataAccessor : ICreateTables
    {

        private readonly MobileDatabaseConnection _connection;
        

        /// <summary>
        /// ReadFromRow depends on this column order through ordinals 0 to 9; adding a column in the
        /// middle would shift every later index. ComponentType and ParentId hold GUID text compared
        /// with NOCASE.
        /// </summary>
        private const string EmissionPointDdl = @"CREATE TABLE IF NOT EXISTS EmissionPoint (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'IsNew' integer ,
'ComponentType' varchar(36) COLLATE NOCASE ,
'SysCode' varchar ,
'Code' varchar ,
'Description' varchar ,
'Rank' integer ,
'Type' varchar ,
'ParentId' varchar(36) COLLATE NOCASE ,
'IsDeleted' integer );";

        internal EmissionPointDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = EmissionPointDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The sequence is enumerated once, inside the transaction.
        /// </summary>
        public async Task InsertAllAsync(IEnumerable<EmissionPoint> emissionPoints)
        {
            await _connection.OpenAsync();
            // All points commit together. If any insert throws, Commit is skipped and disposing
            // the transaction rolls back the rows already written.
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var insertCommand = _connection.CreateCommand();
            insertCommand.CommandText = @"INSERT INTO EmissionPoint (Id, IsNew, ComponentType, SysCode, Code, Description, Rank, Type, ParentId, IsDeleted) VALUES (@Id, @IsNew, @ComponentType, @SysCode, @Code, @Description, @Rank, @Type, @ParentId, @IsDeleted);";
            insertCommand.Transaction = transaction;

            // The ten parameters are created once, and only their values change for each point in
            // the loop below.
            var idParameter = insertCommand.CreateParameter();
            idParameter.ParameterName = "@Id";
            insertCommand.Parameters.Add(idParameter);

            var isNewParameter = insertCommand.CreateParameter();
            isNewParameter.ParameterName = "@IsNew";
            insertCommand.Parameters.Add(isNewParameter);

            var componentTypeParameter = insertCommand.CreateParameter();
            componentTypeParameter.ParameterName = "@ComponentType";
            insertCommand.Parameters.Add(componentTypeParameter);

            var sysCodeParameter = insertCommand.CreateParameter();
            sysCodeParameter.ParameterName = "@SysCode";
            insertCommand.Parameters.Add(sysCodeParameter);

            var codeParameter = insertCommand.CreateParameter();
            codeParameter.ParameterName = "@Code";
            insertCommand.Parameters.Add(codeParameter);

            var descriptionParameter = insertCommand.CreateParameter();
            descriptionParameter.ParameterName = "@Description";
            insertCommand.Parameters.Add(descriptionParameter);

            var rankParameter = insertCommand.CreateParameter();
            rankParameter.ParameterName = "@Rank";
            insertCommand.Parameters.Add(rankParameter);

            var typeParameter = insertCommand.CreateParameter();
            typeParameter.ParameterName = "@Type";
            insertCommand.Parameters.Add(typeParameter);

            var parentIdParameter = insertCommand.CreateParameter();
            parentIdParameter.ParameterName = "@ParentId";
            insertCommand.Parameters.Add(parentIdParameter);

            var isDeletedParameter = insertCommand.CreateParameter();
            isDeletedParameter.ParameterName = "@IsDeleted";
            insertCommand.Parameters.Add(isDeletedParameter);

            foreach (var emissionPoint in emissionPoints)
            {
                idParameter.Value = emissionPoint.Id;
                isNewParameter.Value = emissionPoint.IsNew;
                // The four fields that ReadFromRow reads with nullable getters go through AsDbNull
                // before binding. The two GUID fields pass true, and the two string fields pass no
                // argument. SysCode and Code are bound directly and read back with plain
                // GetString.
                componentTypeParameter.Value = emissionPoint.ComponentType.AsDbNull(true);
                sysCodeParameter.Value = emissionPoint.SysCode;
                codeParameter.Value = emissionPoint.Code;
                descriptionParameter.Value = emissionPoint.Description.AsDbNull();
                rankParameter.Value = emissionPoint.Rank;
                typeParameter.Value = emissionPoint.Type.AsDbNull();
                parentIdParameter.Value = emissionPoint.ParentId.AsDbNull(true);
                isDeletedParameter.Value = emissionPoint.IsDeleted;
                
                await insertCommand.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        public async Task<List<EmissionPoint>> GetNewAsync()
        {
            await using var command = _connection.CreateCommand();
            // IsNew is an integer column, and the filter keeps only rows whose stored value is 1.
            command.CommandText = "select * from EmissionPoint where IsNew = 1;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReaderAsync(reader);
        }

        /// <summary>
        /// Asynchronous loop over all rows; no rows yields an empty list.
        /// </summary>
        private static async Task<List<EmissionPoint>> FromDataReaderAsync(DbDataReader reader)
        {
            var recordList = new List<EmissionPoint>();
            while (await reader.ReadAsync())
            {
                var row = ReadFromRow(reader);
                recordList.Add(row);
            }

            return recordList;
        }

        /// <summary>
        /// Synchronous twin of FromDataReaderAsync for GetAll. Both delegate to ReadFromRow, so
        /// column mapping changes only in one place.
        /// </summary>
        private static List<EmissionPoint> FromDataReader(DbDataReader reader)
        {
            var recordList = new List<EmissionPoint>();
            while (reader.Read())
            {
                var row = ReadFromRow(reader);
                recordList.Add(row);
            }

            return recordList;
        }

        /// <summary>
        /// Ordinals 2, 5, 7 and 8 use nullable getters. The remaining columns use plain getters,
        /// and the two integer flags are read as bools.
        /// </summary>
        private static EmissionPoint ReadFromRow(DbDataReader reader)
        {
            return new EmissionPoint
                {
                    Id = reader.GetGuid((0)),
                    IsNew = reader.GetBoolean((1)),
                    ComponentType = reader.GetNullableGuid(2),
                    SysCode = reader.GetString((3)),
                    Code = reader.GetString((4)),
                    Description = reader.GetNullableString(5),
                    Rank = reader.GetInt32((6)),
                    Type = reader.GetNullableString(7),
                    ParentId = reader.GetNullableGuid(8),
                    IsDeleted = reader.GetBoolean((9))
                };
        }

        public async Task<List<EmissionPoint>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from EmissionPoint;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReaderAsync(reader);
        }

        /// <summary>
        /// Runs the same query as GetAllAsync, but synchronously on the calling thread.
        /// </summary>
        public List<EmissionPoint> GetAll()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "select * from EmissionPoint;";
            using var reader = command.ExecuteReader();
            return FromDataReader(reader);
        }

    }

}
