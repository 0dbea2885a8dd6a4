/*
 * Persists reports of unknown components in a SQLite UnknownComponent table; each report may carry
 * a reference, location text, photo bytes and GPS readings. CreateTablesAsync creates the table,
 * InsertAsync writes one report per call, and GetAllAsync returns all of them. The columns
 * InsertAsync may write as NULL are the same ones FromDataReader reads through the Nullable or
 * OrDefault helpers. Adding or reordering a column therefore means changing the table definition,
 * the insert list and the read positions together.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models.Moc;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class UnknownComponentDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        internal UnknownComponentDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Photo is a blob, the four GPS values are float columns, and NumberOfComponents is free
        /// text rather than a number.
        /// </summary>
        private const string UnknownComponentDdl = @"CREATE TABLE IF NOT EXISTS 'UnknownComponent' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ReferenceComponentId' varchar(36) COLLATE NOCASE ,
'ReferenceLocation' varchar ,
'NumberOfComponents' varchar ,
'DateReported' datetime ,
'ReportedById' varchar(36) COLLATE NOCASE ,
'Photo' blob ,
'Latitude' float ,
'Longitude' float ,
'GpsAccuracy' float ,
'GpsAltitude' float );";

        /// <summary>
        /// Running this again is harmless: IF NOT EXISTS leaves an existing table and its rows in
        /// place.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = UnknownComponentDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns every report with no filter and no ORDER BY. The Photo blob column is read for
        /// each row, so the result holds all stored image bytes.
        /// </summary>
        public async Task<List<UnknownComponent>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select * from UnknownComponent;";
            await using var reader = await command.ExecuteReaderAsync();

            return await FromDataReader(reader);
        }

        private static async Task<List<UnknownComponent>> FromDataReader(System.Data.Common.DbDataReader reader)
        {
            var results = new List<UnknownComponent>();
            while (await reader.ReadAsync())
            {
                // Positions 0–10 follow the order of the table definition. Id, DateReported and
                // ReportedById use plain getters, so those columns must hold values. The other
                // columns go through the Nullable/OrDefault helpers, which matches the columns the
                // insert can set to NULL.
                var result = new UnknownComponent
                             {
                                 Id = reader.GetGuid(0),
                                 ReferenceComponentId = reader.GetNullableGuid(1),
                                 ReferenceLocation = reader.GetStringOrDefault(2),
                                 NumberOfComponents = reader.GetStringOrDefault(3),
                                 DateReported = reader.GetDateTime(4),
                                 ReportedById = reader.GetGuid(5),
                                 Photo = reader.GetByteArrayOrDefault(6),
                                 Latitude = reader.GetNullableDecimal(7),
                                 Longitude = reader.GetNullableDecimal(8),
                                 GpsAccuracy = reader.GetNullableDecimal(9),
                                 GpsAltitude = reader.GetNullableDecimal(10)
                             };
                results.Add(result);
            }

            return results;
        }

        /// <summary>
        /// Writes one report as a single statement with eleven parameters and no transaction. A
        /// repeated Id violates the primary key and throws.
        /// </summary>
        public async Task InsertAsync(UnknownComponent unknownComponent)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO UnknownComponent(Id, ReferenceComponentId, ReferenceLocation, NumberOfComponents, DateReported, ReportedById, Photo, Latitude, Longitude, GpsAccuracy, GpsAltitude) VALUES (@Id, @ReferenceComponentId, @ReferenceLocation, @NumberOfComponents, @DateReported, @ReportedById, @Photo, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude);";
            var idParam = command.CreateParameter();
            idParam.ParameterName = "@Id";
            // The cast to object gives ?? a type common to both the property and DBNull.Value. The
            // same pattern is used for every parameter below.
            idParam.Value = (object) unknownComponent.Id ?? System.DBNull.Value;
            command.Parameters.Add(idParam);
            var referenceComponentIdParam = command.CreateParameter();
            referenceComponentIdParam.ParameterName = "@ReferenceComponentId";
            // ADO.NET expects DBNull.Value rather than null for a SQL NULL, so a missing reference
            // component is stored as NULL in ReferenceComponentId.
            referenceComponentIdParam.Value = unknownComponent.ReferenceComponentId ?? (object) System.DBNull.Value;
            command.Parameters.Add(referenceComponentIdParam);
            var referenceLocationParam = command.CreateParameter();
            referenceLocationParam.ParameterName = "@ReferenceLocation";
            referenceLocationParam.Value = unknownComponent.ReferenceLocation ?? (object) System.DBNull.Value;
            command.Parameters.Add(referenceLocationParam);
            var numberOfComponentsParam = command.CreateParameter();
            numberOfComponentsParam.ParameterName = "@NumberOfComponents";
            numberOfComponentsParam.Value = unknownComponent.NumberOfComponents ?? (object) System.DBNull.Value;
            command.Parameters.Add(numberOfComponentsParam);
            var dateReportedParam = command.CreateParameter();
            dateReportedParam.ParameterName = "@DateReported";
            dateReportedParam.Value = (object) unknownComponent.DateReported ?? System.DBNull.Value;
            command.Parameters.Add(dateReportedParam);
            var reportedByIdParam = command.CreateParameter();
            reportedByIdParam.ParameterName = "@ReportedById";
            reportedByIdParam.Value = (object) unknownComponent.ReportedById ?? System.DBNull.Value;
            command.Parameters.Add(reportedByIdParam);
            var photoParam = command.CreateParameter();
            photoParam.ParameterName = "@Photo";
            // A null Photo is stored as NULL in the blob column, and a non-null array is bound as
            // blob bytes.
            photoParam.Value = unknownComponent.Photo ?? (object) System.DBNull.Value;
            command.Parameters.Add(photoParam);
            var latitudeParam = command.CreateParameter();
            latitudeParam.ParameterName = "@Latitude";
            // Latitude, Longitude, GpsAccuracy and GpsAltitude are each nullable on their own, so
            // a report can carry some readings and not others.
            latitudeParam.Value = unknownComponent.Latitude ?? (object) System.DBNull.Value;
            command.Parameters.Add(latitudeParam);
            var longitudeParam = command.CreateParameter();
            longitudeParam.ParameterName = "@Longitude";
            longitudeParam.Value = unknownComponent.Longitude ?? (object) System.DBNull.Value;
            command.Parameters.Add(longitudeParam);
            var gpsAccuracyParam = command.CreateParameter();
            gpsAccuracyParam.ParameterName = "@GpsAccuracy";
            gpsAccuracyParam.Value = unknownComponent.GpsAccuracy ?? (object) System.DBNull.Value;
            command.Parameters.Add(gpsAccuracyParam);
            var gpsAltitudeParam = command.CreateParameter();
            gpsAltitudeParam.ParameterName = "@GpsAltitude";
            gpsAltitudeParam.Value = unknownComponent.GpsAltitude ?? (object) System.DBNull.Value;
            command.Parameters.Add(gpsAltitudeParam);
            await command.ExecuteNonQueryAsync();
        }

    }
}
