/*
 * Holds maintenance checklist questions per component type. CreateTablesAsync creates the table,
 * InsertAllAsync bulk-loads a list in one transaction with a reused parameterised command, and
 * GetAllAsync reads every row back through FromDataReaderAsync. Reading relies on select *
 * returning columns in the DDL order.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Repositories;
using CyvoTro.Freedom.Data.Models.Safety;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
  public class SimpleMaintenanceChecklistDataAccessor : ICreateTables
  {
    private readonly Core.MobileDatabaseConnection _connection;

    internal SimpleMaintenanceChecklistDataAccessor(Core.MobileDatabaseConnection connection)
    {
      _connection = connection;
    }

    /// <summary>
    /// Order is quoted because ORDER is an SQL keyword, and the INSERT quotes it the same way.
    /// Enabled and CorrectAnswer are integer columns that hold the booleans FromDataReaderAsync
    /// reads back with GetBoolean.
    /// </summary>
    private const string SimpleMaintenanceChecklistDdl =
        "CREATE TABLE IF NOT EXISTS 'SimpleMaintenanceChecklist' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'Enabled' integer ,\r\n'Order' integer ,\r\n'ComponentTypeId' varchar(36) COLLATE NOCASE ,\r\n'CorrectAnswer' integer ,\r\n'Question' varchar );";

    public async Task CreateTablesAsync()
    {
      await using var command = _connection.CreateCommand();
      command.CommandText = SimpleMaintenanceChecklistDdl;
      await command.ExecuteNonQueryAsync();
    }

    public async Task InsertAllAsync(List<SimpleMaintenanceChecklist> simpleMaintenanceChecklists)
    {
      // The connection is opened first because BeginTransaction runs on the underlying connection.
      await _connection.OpenAsync();

      await using var transaction = _connection.Connection.BeginTransaction();

      await using (var command = _connection.CreateCommand())
      {
        // Table and column names come from nameof on the model. Renaming a model property
        // therefore changes the SQL column this statement targets, while the DDL keeps its own
        // literal names.
        command.CommandText =
                $"INSERT INTO {nameof(SimpleMaintenanceChecklist)} ({nameof(SimpleMaintenanceChecklist.Id)}, {nameof(SimpleMaintenanceChecklist.Enabled)}, '{nameof(SimpleMaintenanceChecklist.Order)}', {nameof(SimpleMaintenanceChecklist.ComponentTypeId)}, {nameof(SimpleMaintenanceChecklist.CorrectAnswer)}, {nameof(SimpleMaintenanceChecklist.Question)}) VALUES (@{nameof(SimpleMaintenanceChecklist.Id)}, @{nameof(SimpleMaintenanceChecklist.Enabled)}, @{nameof(SimpleMaintenanceChecklist.Order)}, @{nameof(SimpleMaintenanceChecklist.ComponentTypeId)}, @{nameof(SimpleMaintenanceChecklist.CorrectAnswer)}, @{nameof(SimpleMaintenanceChecklist.Question)});";
        command.Transaction = transaction;
        var id = command.CreateParameter();
        id.ParameterName = "@" + nameof(SimpleMaintenanceChecklist.Id);
        command.Parameters.Add(id);
        var enabled = command.CreateParameter();
        enabled.ParameterName = "@" + nameof(SimpleMaintenanceChecklist.Enabled);
        command.Parameters.Add(enabled);
        var order = command.CreateParameter();
        order.ParameterName = "@" + nameof(SimpleMaintenanceChecklist.Order);
        command.Parameters.Add(order);
        var componentTypeId = command.CreateParameter();
        componentTypeId.ParameterName = "@" + nameof(SimpleMaintenanceChecklist.ComponentTypeId);
        command.Parameters.Add(componentTypeId);
        var correctAnswer = command.CreateParameter();
        correctAnswer.ParameterName = "@" + nameof(SimpleMaintenanceChecklist.CorrectAnswer);
        command.Parameters.Add(correctAnswer);
        var question = command.CreateParameter();
        question.ParameterName = "@" + nameof(SimpleMaintenanceChecklist.Question);
        command.Parameters.Add(question);

        foreach (var simple in simpleMaintenanceChecklists)
        {
          id.Value = simple.Id;
          enabled.Value = simple.Enabled;
          order.Value = simple.Order;
          // Only ComponentTypeId maps null to DBNull, which matches the nullable column that is
          // read back with GetNullableGuid.
          componentTypeId.Value = simple.ComponentTypeId ?? (object)System.DBNull.Value;
          correctAnswer.Value = simple.CorrectAnswer;
          question.Value = simple.Question;

          // Id is the primary key, so a duplicate Id in the list, or one already in the table,
          // makes this call throw. The transaction is then disposed uncommitted, and no rows from
          // the batch are kept.
          await command.ExecuteNonQueryAsync();
        }

        // Commit runs only after every row has been inserted; an empty list commits nothing.
        transaction.Commit();
      }
    }

    public async Task<List<SimpleMaintenanceChecklist>> GetAllAsync()
    {
      await using var command = _connection.CreateCommand();
      command.CommandText = "select * from SimpleMaintenanceChecklist;";
      await using var reader = await command.ExecuteReaderAsync();
      return await FromDataReaderAsync(reader);
    }

    /// <summary>
    /// Ordinals 0 to 5 follow the DDL column order, so a column added to the table must go at the
    /// end to keep these reads aligned. An empty table yields an empty list.
    /// </summary>
    private static async Task<List<SimpleMaintenanceChecklist>> FromDataReaderAsync(DbDataReader reader)
    {
      var results = new List<SimpleMaintenanceChecklist>();
      while (await reader.ReadAsync())
      {
        var dr = new SimpleMaintenanceChecklist()
        {
          Id = reader.GetGuid(0),
          Enabled = reader.GetBoolean(1),
          Order = reader.GetInt32(2),
          ComponentTypeId = reader.GetNullableGuid(3),
          CorrectAnswer = reader.GetBoolean(4),
          Question = reader.GetString(5)
        };
        results.Add(dr);
      }
      return results;
    }
  }
}
