/*
 * Manages two tables on the shared connection. Question groups are written in bulk and read back
 * whole, and question results are written one at a time and read back whole. CreateTablesAsync
 * creates both tables; neither DDL declares a foreign key, so they do not depend on each other.
 * Group inserts run inside one transaction with reused parameters. InsertAsync for results and the
 * read methods do not call OpenAsync themselves, unlike InsertAllAsync.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Data;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Handles all DTM question group and result data access tasks
    /// </summary>
    public class DtmQuestionGroupDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;
        
        /// <summary>
        /// FromDataReader reads GroupName with plain GetString, reads TrueStatement and
        /// FalseStatements with GetStringOrDefault, and reads the integer Enabled column as a bool.
        /// </summary>
        private const string DtmQuestionGroupDdl = @"CREATE TABLE IF NOT EXISTS DtmQuestionGroup (
Id varchar(36) primary key not null COLLATE NOCASE ,
GroupName varchar ,
TrueStatement varchar ,
FalseStatements varchar ,
Enabled integer );";

        /// <summary>
        /// ChateauUserId uses the NOCASE collation like Id. Date is read back with GetDateTime and
        /// the Signature blob with GetByteArrayOrDefault.
        /// </summary>
        private const string DtmQuestionResultsDdl = @"CREATE TABLE IF NOT EXISTS 'DtmQuestionResults' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ChateauUserId' varchar(36) COLLATE NOCASE ,
'Date' datetime,
'QuestionsAsked' integer ,
'QuestionsCorrect' integer ,
'Signature' blob );";


        internal DtmQuestionGroupDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            // Each DDL runs as its own command. IF NOT EXISTS means repeated calls leave existing
            // tables and their rows untouched.
            await using var questionsCommand = _connection.CreateCommand();
            questionsCommand.CommandText = DtmQuestionGroupDdl;
            await questionsCommand.ExecuteNonQueryAsync();

            await using var resultsCommand = _connection.CreateCommand();
            resultsCommand.CommandText = DtmQuestionResultsDdl;
            await resultsCommand.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(List<DtmQuestionGroup> dtmQuestionGroups)
        {
            await _connection.OpenAsync();
            // The transaction makes the whole list commit together. If any insert throws, Commit
            // is skipped and disposal rolls back the rows already written.
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var insertCommand = _connection.CreateCommand();
            insertCommand.CommandText = @"INSERT INTO DtmQuestionGroup (Id, GroupName, TrueStatement, FalseStatements, Enabled) VALUES (@Id, @GroupName, @TrueStatement, @FalseStatements, @Enabled);";
            insertCommand.Transaction = transaction;

            // The five parameters are created once, and their values are overwritten for each
            // group before every execution.
            var idParameter = insertCommand.CreateParameter();
            idParameter.ParameterName = "@Id";
            insertCommand.Parameters.Add(idParameter);

            var groupNameParameter = insertCommand.CreateParameter();
            groupNameParameter.ParameterName = "@GroupName";
            insertCommand.Parameters.Add(groupNameParameter);

            var trueStatementParameter = insertCommand.CreateParameter();
            trueStatementParameter.ParameterName = "@TrueStatement";
            insertCommand.Parameters.Add(trueStatementParameter);

            var falseStatementsParameter = insertCommand.CreateParameter();
            falseStatementsParameter.ParameterName = "@FalseStatements";
            insertCommand.Parameters.Add(falseStatementsParameter);

            var enabledParameter = insertCommand.CreateParameter();
            enabledParameter.ParameterName = "@Enabled";
            insertCommand.Parameters.Add(enabledParameter);

            // An empty list runs no inserts and commits an empty transaction.
            foreach (var dtmQuestionGroup in dtmQuestionGroups)
            {
                idParameter.Value = dtmQuestionGroup.Id;
                groupNameParameter.Value = dtmQuestionGroup.GroupName;
                trueStatementParameter.Value = dtmQuestionGroup.TrueStatement;
                falseStatementsParameter.Value = dtmQuestionGroup.FalseStatements;
                enabledParameter.Value = dtmQuestionGroup.Enabled;

                await insertCommand.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Returns every stored result, or an empty list when there are none.
        /// </summary>
        public async Task<List<DtmQuestionResults>> GetAllResultsAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from DtmQuestionResults;";
            await using var reader = await command.ExecuteReaderAsync();
            return await ResultsFromDataReader(reader);
        }

        public async Task<List<DtmQuestionGroup>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from DtmQuestionGroup;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Maps columns by ordinal in DDL order: Id, ChateauUserId, Date, QuestionsAsked,
        /// QuestionsCorrect, Signature. Changing the DDL column order would misalign these reads.
        /// </summary>
        private static async Task<List<DtmQuestionResults>> ResultsFromDataReader(DbDataReader reader)
        {
            var recordList = new List<DtmQuestionResults>();
            while (await reader.ReadAsync())
            {
                var row = new DtmQuestionResults
                {
                    Id = reader.GetGuid((0)),
                    ChateauUserId = reader.GetGuid((1)),
                    Date = reader.GetDateTime((2)),
                    QuestionsAsked = reader.GetInt32((3)),
                    QuestionsCorrect = reader.GetInt32((4)),
                    Signature = reader.GetByteArrayOrDefault(5)
                };
                recordList.Add(row);
            }

            return recordList;
        }

        /// <summary>
        /// Maps group columns by ordinal in DDL order: Id, GroupName, TrueStatement,
        /// FalseStatements, Enabled.
        /// </summary>
        private static async Task<List<DtmQuestionGroup>> FromDataReader(DbDataReader reader)
        {
            var recordList = new List<DtmQuestionGroup>();
            while (await reader.ReadAsync())
            {
                var row = new DtmQuestionGroup
                {
                    Id = reader.GetGuid((0)),
                    GroupName = reader.GetString((1)),
                    TrueStatement = reader.GetStringOrDefault(2),
                    FalseStatements = reader.GetStringOrDefault(3),
                    Enabled = reader.GetBoolean((4))
                };
                recordList.Add(row);
            }

            return recordList;
        }

        /// <summary>
        /// Writes a single result with one AddParameter call per column and no explicit
        /// transaction. Each call is therefore a separate statement, and a repeated Id fails on the
        /// primary key.
        /// </summary>
        public async Task InsertAsync(DtmQuestionResults result)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText =
                "INSERT INTO DtmQuestionResults (Id, ChateauUserId, Date, QuestionsAsked, QuestionsCorrect, Signature) VALUES (@Id, @ChateauUserId, @Date, @QuestionsAsked, @QuestionsCorrect, @Signature);";
  
            command.AddParameter("@Id", result.Id);
            command.AddParameter("@ChateauUserId", result.ChateauUserId);
            command.AddParameter("@Date", result.Date);
            command.AddParameter("@QuestionsAsked", result.QuestionsAsked);
            command.AddParameter("@QuestionsCorrect", result.QuestionsCorrect);
            command.AddParameter("@Signature", result.Signature);
            await command.ExecuteNonQueryAsync();
        }
    }

}
