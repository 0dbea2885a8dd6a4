/*
 * Keeps GPS points, each an id plus longitude, latitude and altitude, in one table that
 * CreateTablesAsync creates. Rows go in one at a time through InsertAsync, or in a batch through
 * InsertAllAsync, which reuses one command inside a single transaction. Reads go through
 * GetAllAsync, GetByIdAsync and GetById. All three rebuild GpsData by column position, so they
 * rely on the table's column order being Id, Longitude, Latitude, Altitude. The by-id lookups
 * return null when no row matches.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class GpsDataDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Id is text up to 36 characters, the length of a hyphenated Guid string, and readers turn
        /// it back with GetGuid; NOCASE lets upper- and lower-case hex compare equal.
        /// </summary>
        private const string GpsDataDdl = @"CREATE TABLE IF NOT EXISTS 'GpsData' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'Longitude' float ,
'Latitude' float ,
'Altitude' float );";

        internal GpsDataDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Must run before any insert or read; IF NOT EXISTS makes repeat calls harmless.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = GpsDataDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Inserts passed GpsData instances in to the database
        /// </summary>
        /// <param name="gpsData">Records to insert</param>
        /// <returns></returns>
        public async Task InsertAllAsync(List<GpsData> gpsData)
        {
            // BeginTransaction needs an open connection, so the wrapper's connection is opened
            // first.
            await _connection.OpenAsync();
            using var transaction = _connection.Connection.BeginTransaction();

            // One command is built once and reused for every row, and only the parameter values
            // change per row.
            var command = _connection.CreateCommand();

            command.CommandText = @"INSERT INTO GpsData (Id, Longitude, Latitude, Altitude) VALUES (@Id, @Longitude, @Latitude, @Altitude);";

            // Attaching the transaction makes each execution below part of the same batch.
            command.Transaction = transaction;

            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);

            var longitude = command.CreateParameter();
            longitude.ParameterName = "@Longitude";
            command.Parameters.Add(longitude);

            var latitude = command.CreateParameter();
            latitude.ParameterName = "@Latitude";
            command.Parameters.Add(latitude);

            var altitude = command.CreateParameter();
            altitude.ParameterName = "@Altitude";
            command.Parameters.Add(altitude);

            // An empty list runs no inserts and commits an empty transaction.
            foreach (var data in gpsData)
            {
                // assign values and execute
                id.Value = data.Id;
                longitude.Value = data.Longitude;
                latitude.Value = data.Latitude;
                altitude.Value = data.Altitude;
                // If any execution throws, for example on a duplicate Id hitting the primary key,
                // Commit is skipped and disposing the transaction rolls back the whole batch.
                await command.ExecuteNonQueryAsync();
            }

            // Committing once makes every row in the batch visible together.
            transaction.Commit();
        }

        /// <summary>
        /// Returns all the GpsData in the db
        /// </summary>
        /// <returns></returns>
        public async Task<List<GpsData>> GetAllAsync()
        {
            using var command = _connection.CreateCommand();
            // The * relies on the table's column order, because FromDataReader reads columns by
            // position 0 to 3.
            command.CommandText = @"select * from GpsData;";
            using var reader = await command.ExecuteReaderAsync();

            return await FromDataReader(reader);
        }

        private static async Task<List<GpsData>> FromDataReader(DbDataReader reader)
        {
            var list = new List<GpsData>();
            // Reads until the reader is exhausted, so an empty table yields an empty list rather
            // than null.
            while (await reader.ReadAsync())
            {
                var r = new GpsData()
                {
                    Id = reader.GetGuid(0),
                    Longitude = reader.GetDouble(1),
                    Latitude = reader.GetDouble(2),
                    Altitude = reader.GetDouble(3),
                };
                list.Add(r);
            }

            return list;
        }

        /// <summary>
        /// Runs without an explicit transaction; a duplicate Id is rejected by the primary key.
        /// </summary>
        public async Task InsertAsync(GpsData gpsData)
        {
            using var command = _connection.CreateCommand();

            command.CommandText = @"INSERT INTO GpsData (Id, Longitude, Latitude, Altitude) VALUES (@Id, @Longitude, @Latitude, @Altitude);";
            command.AddParameter("@Id", gpsData.Id);
            command.AddParameter("@Longitude", gpsData.Longitude);
            command.AddParameter("@Latitude", gpsData.Latitude);
            command.AddParameter("@Altitude", gpsData.Altitude);

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same lookup as GetById but asynchronous, returning one row or null.
        /// </summary>
        public async Task<GpsData> GetByIdAsync(Guid id)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * from GpsData where Id = @id;";
            command.AddParameter("@id", id);
            using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                return new GpsData
                {
                    Id = reader.GetGuid(0),
                    Longitude = reader.GetDouble(1),
                    Latitude = reader.GetDouble(2),
                    Altitude = reader.GetDouble(3),
                };
            }

            else
            {
                // null! returns null while silencing the nullable warning, so callers must check
                // for it.
                return null!;
            }
        }

        /// <summary>
        /// Synchronous form of GetByIdAsync with the same null result when nothing matches.
        /// </summary>
        public GpsData GetById(Guid id)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * from GpsData where Id = @id;";
            command.AddParameter("@id", id);
            using var reader = command.ExecuteReader();

            if (reader.Read())
            {
                return new GpsData
                {
                    Id = reader.GetGuid(0),
                    Longitude = reader.GetDouble(1),
                    Latitude = reader.GetDouble(2),
                    Altitude = reader.GetDouble(3),
                };
            }

            else
            {
                return null!;
            }
        }
    }
}
