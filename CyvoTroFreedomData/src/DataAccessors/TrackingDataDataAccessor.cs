/*
 * Keeps GPS tracking samples in a SQLite TrackingData table. CreateTablesAsync creates the table,
 * InsertAsync writes one sample per call, and GetAllAsync reads every stored sample back. All
 * three share the injected MobileDatabaseConnection; none of them opens it or uses a transaction,
 * so each insert stands alone.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class TrackingDataDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        internal TrackingDataDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// IF NOT EXISTS lets CreateTablesAsync run repeatedly without error. Id is GUID text
        /// compared without regard to letter case.
        /// </summary>
        private const string TrackingDataDdl = @"CREATE TABLE IF NOT EXISTS 'TrackingData' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'Longitude' float,
'Latitude' float,
'Accuracy' float,
'TechId' varchar(36) COLLATE NOCASE ,
'Timestamp' datetime,
'Type' varchar );";

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = TrackingDataDdl;
            await command.ExecuteNonQueryAsync();
        }
        
        /// <summary>
        /// There is no ORDER BY, so the list follows whatever order SQLite returns. select * ties
        /// the mapping to the column order of the table definition.
        /// </summary>
        public async Task<List<TrackingData>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from TrackingData";
            await using var reader = await command.ExecuteReaderAsync();

            return await FromDataReader(reader);
        }

        private static async Task<List<TrackingData>> FromDataReader(System.Data.Common.DbDataReader reader)
        {
            var results = new List<TrackingData>();
            while (await reader.ReadAsync())
            {
                // Each row is mapped by position 0–6 in table order. Type goes through Enum.Parse,
                // which accepts either the member name or its numeric value as text and throws
                // ArgumentException for anything else. A single unparseable row therefore fails
                // the whole read.
                var result = new TrackingData
                             {
                                 Id = reader.GetGuid(0),
                                 Longitude = reader.GetDouble(1),
                                 Latitude = reader.GetDouble(2),
                                 Accuracy = reader.GetDouble(3),
                                 TechId = reader.GetGuid(4),
                                 Timestamp = reader.GetDateTime(5),
                                 Type = Enum.Parse<TrackingDataType>(reader.GetString(6))
                             };
                results.Add(result);
            }

            return results;
        }
        
        /// <summary>
        /// Adds one row with all seven columns bound as parameters. A second call with an existing
        /// Id violates the primary key and throws.
        /// </summary>
        public async Task InsertAsync(TrackingData trackingData)
        {
            await using var command = _connection.CreateCommand();
            // Timestamp is in brackets so SQLite reads it as a column identifier.
            command.CommandText = "INSERT INTO TrackingData(Id, Longitude, Latitude, Accuracy, TechId, [Timestamp], Type) VALUES (@Id, @Longitude, @Latitude, @Accuracy, @TechId, @Timestamp, @Type);";
            var idParam = command.CreateParameter();
            idParam.ParameterName = "@Id";
            idParam.Value = trackingData.Id;
            command.Parameters.Add(idParam);
            var longParam = command.CreateParameter();
            longParam.ParameterName = "@Longitude";
            longParam.Value = trackingData.Longitude;
            command.Parameters.Add(longParam);
            var latParam = command.CreateParameter();
            latParam.ParameterName = "@Latitude";
            latParam.Value = trackingData.Latitude;
            command.Parameters.Add(latParam);
            var accParam = command.CreateParameter();
            accParam.ParameterName = "@Accuracy";
            accParam.Value = trackingData.Accuracy;
            command.Parameters.Add(accParam);
            var techIdParam = command.CreateParameter();
            techIdParam.ParameterName = "@TechId";
            techIdParam.Value = trackingData.TechId;
            command.Parameters.Add(techIdParam);
            var timestampParam = command.CreateParameter();
            timestampParam.ParameterName = "@Timestamp";
            timestampParam.Value = trackingData.Timestamp;
            command.Parameters.Add(timestampParam);
            var typeParam = command.CreateParameter();
            typeParam.ParameterName = "@Type";
            // The enum is passed as it is, and GetAllAsync parses the stored text back with
            // Enum.Parse.
            typeParam.Value = trackingData.Type;
            command.Parameters.Add(typeParam);
            await command.ExecuteNonQueryAsync();
        }

    }
}
