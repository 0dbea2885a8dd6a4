/*
 * Stores and reads document rows, each a GUID key, an optional byte blob and a flag, in one table
 * reached through a shared MobileDatabaseConnection. CreateTablesAsync builds the table and must
 * have run before the insert or the reads can find it. InsertAsync opens the connection and writes
 * one row inside a transaction. GetAllAsync and Get read rows back by column position, in the
 * order the DDL declares them.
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
    public class DocumentDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// The NOCASE collation on Id lets GUID text match whatever its letter case. As the primary
        /// key, it makes a second insert with the same Id fail.
        /// </summary>
        private const string DocumentDdl = @"CREATE TABLE IF NOT EXISTS 'Document' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'contentBytes' blob,
'IsNew' integer );";

        internal DocumentDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            // IF NOT EXISTS in the DDL means a repeated call leaves an existing table and its rows
            // as they are.
            await using var command = _connection.CreateCommand();
            command.CommandText = DocumentDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertAsync(Document document)
        {
            await _connection.OpenAsync();
            // The connection is opened first because a transaction can only begin on an open
            // connection. If the insert throws, Commit is skipped, and disposing the uncommitted
            // transaction rolls it back.
            await using var transaction = _connection.Connection.BeginTransaction();
            var insertCommand = _connection.CreateCommand();
            insertCommand.CommandText = @"INSERT INTO Document (Id, contentBytes, IsNew) VALUES (@Id, @contentBytes, @IsNew);";
            insertCommand.Transaction = transaction;

            var idParameter = insertCommand.CreateParameter();
            idParameter.ParameterName = "@Id";
            insertCommand.Parameters.Add(idParameter);

            var contentBytesParameter = insertCommand.CreateParameter();
            contentBytesParameter.ParameterName = "@contentBytes";
            insertCommand.Parameters.Add(contentBytesParameter);

            var IsNewParameter = insertCommand.CreateParameter();
            IsNewParameter.ParameterName = "@IsNew";
            insertCommand.Parameters.Add(IsNewParameter);

            // Values are bound by parameter name, so the order of the parameter list need not
            // match the column list.
            idParameter.Value = document.Id;
            contentBytesParameter.Value = document.contentBytes;
            IsNewParameter.Value = document.IsNew;

            await insertCommand.ExecuteNonQueryAsync();
            transaction.Commit();
        }

        public async Task<List<Document>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            // SELECT * returns columns in DDL order (Id, contentBytes, IsNew), which
            // FromDataReader reads by ordinal 0 to 2. Reordering or inserting columns in the DDL
            // would shift these indexes.
            command.CommandText = @"select * from Document;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        private static async Task<List<Document>> FromDataReader(DbDataReader reader)
        {
            var recordList = new List<Document>();
            // Every row is read; an empty table yields an empty list rather than null.
            while (await reader.ReadAsync())
            {
                // IsNew is kept in an integer column and read back as a bool. The blob goes
                // through GetByteArrayOrDefault, while Id and IsNew use the plain getters.
                var row = new Document
                {
                    Id = reader.GetGuid((0)),
                    contentBytes = reader.GetByteArrayOrDefault(1),
                    IsNew = reader.GetBoolean((2)),
                 
                };
                recordList.Add(row);
            }

            return recordList;
        }

        /// <summary>
        /// This is a synchronous lookup by key that returns null when no row matches. The primary
        /// key allows at most one row, so a single Read is enough.
        /// </summary>
        public Document Get(Guid documentId)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"SELECT * FROM Document where Id = @documentId;";
            command.AddParameter("@documentId",documentId);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }
            var record = new Document
            {
                Id = reader.GetGuid(0),
                contentBytes = reader.GetByteArrayOrDefault(1),
                IsNew = reader.GetBoolean((2))
            };
            return record;
        }
    }

}
