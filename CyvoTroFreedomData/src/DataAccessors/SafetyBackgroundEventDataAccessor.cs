/*
 * Persists safety background events in one table. CreateTablesAsync creates the table if it is
 * absent, InsertOrUpdate writes one event keyed by Id, and GetAllAsync reads every row back
 * through FromDataReader. All three methods use the single connection passed to the constructor,
 * and reading depends on the column order fixed by the DDL.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Repositories;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
  public class SafetyBackgroundEventDataAccessor : ICreateTables
  {
    /// <summary>
    /// Every command this accessor creates comes from this connection; the constructor stores it as
    /// given.
    /// </summary>
    private readonly Core.MobileDatabaseConnection _connection;

    internal SafetyBackgroundEventDataAccessor(Core.MobileDatabaseConnection connection)
    {
      _connection = connection;
    }

    /// <summary>
    /// FromDataReader reads columns by ordinal in this order, so new columns belong at the end. Id
    /// and TechId compare case-insensitively, so GUID text that differs only in letter case counts
    /// as the same key.
    /// </summary>
    private const string SafetyBackgroundEventDdl =
        "CREATE TABLE IF NOT EXISTS 'SafetyBackgroundEvent' (\r\n'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n'TechId' varchar(36) COLLATE NOCASE ,\r\n'Latitude' float ,\r\n'Longitude' float ,\r\n'GpsAcuracy' float ,\r\n'Altitude' float ,\r\n'StartDate' datetime ,\r\n'EndDate' datetime ,\r\n'MaxPpm' float ,\r\n'AveragePpm' float ,\r\n'PersonNotified' varchar ,\r\n'Signature' blob );";

    public async Task CreateTablesAsync()
    {
      await using var command = _connection.CreateCommand();
      command.CommandText = SafetyBackgroundEventDdl;
      await command.ExecuteNonQueryAsync();
    }

    public async Task<List<Models.Safety.SafetyBackgroundEvent>> GetAllAsync()
    {
      await using var command = _connection.CreateCommand();
      command.CommandText = "select * from SafetyBackgroundEvent;";
      await using var reader = await command.ExecuteReaderAsync();
      // select * returns the columns in table order, which FromDataReader relies on. An empty
      // table gives an empty list.
      return await FromDataReader(reader);
    }

    private static async Task<List<Models.Safety.SafetyBackgroundEvent>> FromDataReader(DbDataReader reader)
    {
      var results = new List<Models.Safety.SafetyBackgroundEvent>();
      while (await reader.ReadAsync())
      {
      // Ordinals 0 to 11 follow the DDL column order. The nullable model fields are filled through
      // the GetNullable and OrDefault helpers.
      var dr = new Models.Safety.SafetyBackgroundEvent()
      {
        Id = reader.GetGuid(0),
        TechId = reader.GetNullableGuid(1),
        Latitude = reader.GetNullableDouble(2),
        Longitude = reader.GetNullableDouble(3),
        GpsAcuracy = reader.GetNullableDouble(4),
        Altitude = reader.GetNullableDouble(5),
        StartDate = reader.GetDateTime(6),
        EndDate = reader.GetNullableDateTime(7),
        MaxPpm = reader.GetDouble(8),
        AveragePpm = reader.GetDouble(9),
        PersonNotified = reader.GetStringOrDefault(10),
        Signature = reader.GetByteArrayOrDefault(11)
      };
      results.Add(dr);
      }
      return results;
    }

    	public void InsertOrUpdate(Models.Safety.SafetyBackgroundEvent backgroundEvent)
		{
			using var command = _connection.CreateCommand();
			// REPLACE handles a conflict on the Id primary key by removing the existing row and
			// inserting this one. Saving an event again therefore overwrites every column rather
			// than merging.
			command.CommandText = "REPLACE INTO SafetyBackgroundEvent (Id, TechId, Latitude, Longitude, GpsAcuracy, Altitude, StartDate, EndDate, MaxPpm, AveragePpm, PersonNotified, Signature) VALUES (@Id, @TechId, @Latitude, @Longitude, @GpsAcuracy, @Altitude, @StartDate, @EndDate, @MaxPpm, @AveragePpm, @PersonNotified, @Signature);";
			command.AddParameter("@Id", backgroundEvent.Id);
			command.AddParameter("@TechId", backgroundEvent.TechId);
			command.AddParameter("@Latitude", backgroundEvent.Latitude);
			command.AddParameter("@Longitude", backgroundEvent.Longitude);
			command.AddParameter("@GpsAcuracy", backgroundEvent.GpsAcuracy);
			command.AddParameter("@Altitude", backgroundEvent.Altitude);
			command.AddParameter("@StartDate", backgroundEvent.StartDate);
			command.AddParameter("@EndDate", backgroundEvent.EndDate);
			command.AddParameter("@MaxPpm", backgroundEvent.MaxPpm);
			command.AddParameter("@AveragePpm", backgroundEvent.AveragePpm);
			command.AddParameter("@PersonNotified", backgroundEvent.PersonNotified);
			command.AddParameter("@Signature", backgroundEvent.Signature);
            command.ExecuteNonQuery();
		}
  }
}
