/*
 * Stores rows that give a sample time for a component type, with an optional size range, and looks
 * up the time that applies to a given size. InsertAllAsync bulk-loads rows inside one transaction,
 * and Get picks the best-matching range with a single query. The table has no key, so inserting
 * the same data twice leaves duplicate rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Repositories;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
  public class SampleMonitoringTimeDataAccessor : ICreateTables
  {
    private readonly Core.MobileDatabaseConnection _connection;

    internal SampleMonitoringTimeDataAccessor(Core.MobileDatabaseConnection connection)
    {
      _connection = connection;
    }

    private const string SampleMonitoringTimeDdl =
        "CREATE TABLE IF NOT EXISTS 'SampleMonitoringTime' (\r\n'ComponentTypeId' varchar(36) COLLATE NOCASE ,\r\n'MaxSize' float ,\r\n'MinSize' float ,\r\n'SampleTime' integer );";

    public async Task CreateTablesAsync()
    {
      await using var command = _connection.CreateCommand();
      command.CommandText = SampleMonitoringTimeDdl;
      await command.ExecuteNonQueryAsync();
    }

    public async Task InsertAllAsync(List<SampleMonitoringTime> times)
    {
      // The connection is opened before BeginTransaction is called on it.
      await _connection.OpenAsync();

      await using var transaction = _connection.Connection.BeginTransaction();

      // One command with four parameters is built once and reused for every row; only the
      // parameter values change on each pass.
      await using (var command = _connection.CreateCommand())
      {
        command.CommandText =
                $"INSERT INTO {nameof(SampleMonitoringTime)} ({nameof(SampleMonitoringTime.ComponentTypeId)}, {nameof(SampleMonitoringTime.MaxSize)}, {nameof(SampleMonitoringTime.MinSize)}, {nameof(SampleMonitoringTime.SampleTime)}) VALUES (@{nameof(SampleMonitoringTime.ComponentTypeId)}, @{nameof(SampleMonitoringTime.MaxSize)}, @{nameof(SampleMonitoringTime.MinSize)}, @{nameof(SampleMonitoringTime.SampleTime)});";
        command.Transaction = transaction;
        var componentTypeId = command.CreateParameter();
        componentTypeId.ParameterName = "@" + nameof(SampleMonitoringTime.ComponentTypeId);
        command.Parameters.Add(componentTypeId);
        var maxSize = command.CreateParameter();
        maxSize.ParameterName = "@" + nameof(SampleMonitoringTime.MaxSize);
        command.Parameters.Add(maxSize);
        var minSize = command.CreateParameter();
        minSize.ParameterName = "@" + nameof(SampleMonitoringTime.MinSize);
        command.Parameters.Add(minSize);
        var sampleTime = command.CreateParameter();
        sampleTime.ParameterName = "@" + nameof(SampleMonitoringTime.SampleTime);
        command.Parameters.Add(sampleTime);

        foreach (var time in times)
        {
          componentTypeId.Value = time.ComponentTypeId;
          // A missing bound is stored as NULL, which Get treats as an open end of the range.
          maxSize.Value = time.MaxSize ?? (object)DBNull.Value;
          minSize.Value = time.MinSize ?? (object)DBNull.Value;
          sampleTime.Value = time.SampleTime;

          await command.ExecuteNonQueryAsync();
        }

        // The single commit after the loop makes the load all-or-nothing. If any insert throws,
        // the transaction is disposed uncommitted and rolled back. An empty list commits an empty
        // transaction.
        transaction.Commit();
      }
    }

    public int? Get(Guid componentType, double size)
    {
      using (var cmd = _connection.CreateCommand())
      {
        // A row matches when size lies inside MinSize and MaxSize inclusive. A NULL bound leaves
        // that side open, and two NULLs match any size. Descending coalesce(MinSize, MaxSize) puts
        // the highest bound first. Example with rows (0, 10 → 30), (5, NULL → 60) and (NULL, NULL
        // → 90): size 7 matches all three with keys 0, 5 and NULL, so 60 wins. Size 3 gives 30 and
        // size 12 gives 60. The unbounded row's NULL key sorts last here, so it wins only when no
        // other row matches.
        cmd.CommandText =
                $"SELECT {nameof(SampleMonitoringTime.SampleTime)} FROM {nameof(SampleMonitoringTime)} WHERE {nameof(SampleMonitoringTime.ComponentTypeId)} = @componentTypeId AND (({nameof(SampleMonitoringTime.MinSize)} <= @size AND {nameof(SampleMonitoringTime.MaxSize)} >= @size) OR ({nameof(SampleMonitoringTime.MinSize)} IS NULL AND {nameof(SampleMonitoringTime.MaxSize)} >= @size) OR ({nameof(SampleMonitoringTime.MinSize)} <= @size AND {nameof(SampleMonitoringTime.MaxSize)} IS NULL) OR ({nameof(SampleMonitoringTime.MinSize)} is null and {nameof(SampleMonitoringTime.MaxSize)} is null)) order by coalesce({nameof(SampleMonitoringTime.MinSize)}, {nameof(SampleMonitoringTime.MaxSize)}) desc;";
        cmd.AddParameter("@componentTypeId", componentType);
        cmd.AddParameter("@size", size);

        using (var reader = cmd.ExecuteReader())
        {
          int? val;
          // Only the first, best-ranked row is read, and no match returns null.
          if (!reader.Read())
          {
            val = null;
            return val;
          }

          val = reader.GetInt32(0);
          return val;
        }
      }
    }
  }
}
