/*
 * Stores the ordered list of safety awareness moments, each with an Id, an Order and Text, in
 * SQLite. InsertAllAsync writes a whole list inside one transaction, reusing one parameterised
 * command. GetAll reads every row back synchronously by ordinal. CreateTablesAsync must run first
 * so the table exists.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models.Safety;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class SafetyAwarenessMomentDataAccessor : ICreateTables
    {
        readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// Order is quoted because ORDER is an SQL keyword; the INSERT quotes it as well, and the
        /// statement would not parse without the quotes.
        /// </summary>
        const string SafetyAwarenessMomentDdl = @"CREATE TABLE IF NOT EXISTS SafetyAwarenessMoment (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'Order' integer ,
'Text' varchar );";

        internal SafetyAwarenessMomentDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = SafetyAwarenessMomentDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Every row goes in inside a single transaction that is committed only after the loop.
        /// This is a plain INSERT, so an Id already in the table raises a constraint error. If that
        /// or any other exception escapes before Commit, disposing the uncommitted transaction
        /// rolls back the rows inserted so far. An empty list commits an empty transaction.
        /// </summary>
        public async Task InsertAllAsync(List<SafetyAwarenessMoment> safetyAwarenessMoments)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO SafetyAwarenessMoment (Id, 'Order', Text) VALUES (@Id, @Order, @Text);";
            // Microsoft.Data.Sqlite will not run a command on a connection with a pending
            // transaction unless the command's Transaction is set to it.
            command.Transaction = transaction;

            // The three parameters are created once and only their Values change inside the loop,
            // so the same command text runs once for each moment.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var order = command.CreateParameter();
            order.ParameterName = "@Order";
            command.Parameters.Add(order);
            var text = command.CreateParameter();
            text.ParameterName = "@Text";
            command.Parameters.Add(text);

            foreach (var safetyAwarenessMoment in safetyAwarenessMoments)
            {
                id.Value = safetyAwarenessMoment.Id;
                order.Value = safetyAwarenessMoment.Order;
                text.Value = safetyAwarenessMoment.Text;
                await command.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        static List<SafetyAwarenessMoment> FromDataReader(DbDataReader reader)
        {
            var list = new List<SafetyAwarenessMoment>();
            while (reader.Read())
            {
                var item = new SafetyAwarenessMoment
                {
                    Id = reader.GetGuid(0),
                    Order = reader.GetInt32(1),
                    Text = reader.GetString(2)
                };
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Synchronous, unlike the other methods. Ordinals 0, 1 and 2 in FromDataReader match Id,
        /// Order and Text in the DDL, and an empty table yields an empty list.
        /// </summary>
        public List<SafetyAwarenessMoment> GetAll()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "select * from SafetyAwarenessMoment;";
            using var reader = command.ExecuteReader();
            return FromDataReader(reader);
        }
    }
}
