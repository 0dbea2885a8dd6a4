/*
 * Stores Stream records in one SQLite table through the shared MobileDatabaseConnection.
 * CreateTablesAsync issues the DDL, InsertAllAsync writes a batch of rows in one transaction, and
 * GetAllAsync and GetAsync read rows back into Stream objects. Reads map columns by position, so
 * they depend on the column order in StreamDdl.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Extensions;

using Cyvotro.Common.Extensions.Data;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class StreamDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Id has no primary key or NOT NULL constraint, so inserting the same Id twice stores two
        /// rows. COLLATE NOCASE makes text comparisons on Id ignore letter case.
        /// </summary>
        private const string StreamDdl = @"CREATE TABLE IF NOT EXISTS 'Stream' (
'Id' varchar(36) COLLATE NOCASE ,
'Desc' varchar ,
'Name' varchar ,
'DetectorTypeName' varchar );";


        internal StreamDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = StreamDdl; //Create Stream if it does not exist
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(List<Stream> streams)
        {
            await _connection.OpenAsync(); //Ensure connection is open

            // One transaction covers the whole batch. If an insert throws before Commit, disposing
            // the uncommitted transaction rolls back every row written so far.
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO Stream (Id, Desc, Name, DetectorTypeName) VALUES (@Id, @Desc, @Name, @DetectorTypeName);";
            // Microsoft.Data.Sqlite requires a command on a connection with an active transaction
            // to be enlisted in it, otherwise execution throws.
            command.Transaction = transaction;
            // The parameters are created once and only their values change per row, so one command
            // serves every stream.
            var id = command.CreateParameter(); id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var desc = command.CreateParameter(); desc.ParameterName = "@Desc";
            command.Parameters.Add(desc);
            var name = command.CreateParameter(); name.ParameterName = "@Name";
            command.Parameters.Add(name);
            var detectorTypeName = command.CreateParameter(); detectorTypeName.ParameterName = "@DetectorTypeName";
            command.Parameters.Add(detectorTypeName);

            foreach (var stream in streams)
            {
                id.Value = stream.Id;
                desc.Value = stream.Desc;
                name.Value = stream.Name;
                // A null DetectorTypeName boxes to null and is replaced by DBNull, so the column
                // stores SQL NULL.
                detectorTypeName.Value = (object)stream.DetectorTypeName ?? DBNull.Value;
                await command.ExecuteNonQueryAsync();
            }
            transaction.Commit();
        }

        public async Task<List<Stream>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select * from Stream;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReaderAsync(reader);
        }

        /// <summary>
        /// Ordinals are 0 Id, 1 Desc, 2 Name, 3 DetectorTypeName, matching StreamDdl and therefore
        /// select *. Only column 3 uses an OrDefault getter.
        /// </summary>
        private static async Task<List<Stream>> FromDataReaderAsync(System.Data.Common.DbDataReader reader)
        {
            var result = new List<Stream>();
            while (await reader.ReadAsync())
            {
                var stream = new Stream
                {
                    Id = reader.GetGuid(0),
                    Desc = reader.GetString(1),
                    Name = reader.GetString(2),
                    DetectorTypeName = reader.GetStringOrDefault(3)
                };
                result.Add(stream);
            }
            return result;
        }

        public async Task<Stream> GetAsync(Guid id)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = $"select * from Stream where Id = @id;";
            command.AddParameter("@id", id);
            await using var reader = await command.ExecuteReaderAsync();
            // No matching row returns null rather than throwing. With duplicate Ids, only the
            // first row the reader yields is used.
            if (await reader.ReadAsync() == false) return null;
            return new Stream
            {
                Id = reader.GetGuid(0), Desc = reader.GetString(1), Name = reader.GetString(2), DetectorTypeName = reader.GetStringOrDefault(3)
            };
        }
    }
}
