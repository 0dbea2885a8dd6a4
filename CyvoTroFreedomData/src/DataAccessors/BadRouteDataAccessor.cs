/*
 * Stores bad-route reports in a local SQL table whose columns match the BadRoute model.
 * CreateTablesAsync must run before any read or write so that the table exists. GetAllAsync then
 * loads every row through FromDataReader, and InsertAsync adds one row with a parameterized
 * statement. Each method creates its own command on the connection passed to the constructor and
 * disposes it when done.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Data.Core;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class BadRouteDataAccessor : ICreateTables
    {
        /// <summary>
        /// IF NOT EXISTS lets this run on every start without error, but it never alters an
        /// existing table, so adding or reordering columns here does not reach a database created
        /// earlier. Id, ComponentId and ReportedById use COLLATE NOCASE, so upper-case and
        /// lower-case forms of the same Guid text compare equal.
        /// </summary>
        const string BadRouteDdl =
            @"CREATE TABLE IF NOT EXISTS 'BadRoute' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ComponentId' varchar(36) COLLATE NOCASE ,
'ReferenceLocation' varchar ,   
'NumberOfComponents' varchar ,
'DateReported' datetime ,
'ReportedById' varchar(36) COLLATE NOCASE ,
'Photo' blob ,
'Latitude' float ,
'Longitude' float ,
'GpsAccuracy' float ,
'GpsAltitude' float);";

        private readonly MobileDatabaseConnection _connection;

        internal BadRouteDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = BadRouteDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<BadRoute>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            // Select * returns columns in table order, and FromDataReader relies on that order
            // because it reads by position.
            command.CommandText = "select * from BadRoute";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        static async Task<List<BadRoute>> FromDataReader(DbDataReader reader)
        {
            var badRoutes = new List<BadRoute>();

            // An empty table gives an empty list, not null.
            while (await reader.ReadAsync())
            {
                // Ordinals 0 to 10 follow the DDL column order, so inserting a column in the DDL
                // shifts every later index. Only the OrDefault and Nullable getters accept NULL.
                // Id, ComponentId, DateReported and ReportedById use the plain getters, so those
                // columns are expected to hold values.
                var badRoute = new BadRoute
                {
                    Id = reader.GetGuid(0),
                    ComponentId = reader.GetGuid(1),
                    ReferenceLocation = reader.GetStringOrDefault(2),
                    NumberOfComponents = reader.GetStringOrDefault(3),
                    DateReported = reader.GetDateTime(4),
                    ReportedById = reader.GetGuid(5),
                    Photo = reader.GetByteArrayOrDefault(6),
                    Latitude = reader.GetNullableDecimal(7),
                    Longitude = reader.GetNullableDecimal(8),
                    GpsAccuracy = reader.GetNullableDecimal(9),
                    GpsAltitude = reader.GetNullableDecimal(10),
                };

                badRoutes.Add(badRoute);
            }

            return badRoutes;
        }

        public async Task InsertAsync(BadRoute badRoute)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO BadRoute (Id, ComponentId, ReferenceLocation, NumberOfComponents, DateReported, ReportedById, Photo, Latitude, Longitude, GpsAccuracy, GpsAltitude) VALUES (@Id, @ComponentId, @ReferenceLocation, @NumberOfComponents, @DateReported, @ReportedById, @Photo, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude);";

            // Parameter names are built from the property names with nameof, so they must match
            // the @ placeholders in the SQL. Renaming a model property changes the name and breaks
            // that match. ADO.NET treats a parameter whose Value is null as unset, so each value
            // falls back to DBNull.Value to store SQL NULL.
            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.Id)}",
                Value = (object?) badRoute.Id ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.ComponentId)}",
                Value = (object?) badRoute.ComponentId ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.ReferenceLocation)}",
                Value = (object?) badRoute.ReferenceLocation ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.NumberOfComponents)}",
                Value = (object?) badRoute.NumberOfComponents ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.DateReported)}",
                Value = (object?) badRoute.DateReported ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.ReportedById)}",
                Value = (object?) badRoute.ReportedById ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.Photo)}",
                Value = (object?) badRoute.Photo ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.Latitude)}",
                Value = (object?) badRoute.Latitude ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.Longitude)}",
                Value = (object?) badRoute.Longitude ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.GpsAccuracy)}",
                Value = (object?) badRoute.GpsAccuracy ?? System.DBNull.Value
            });

            command.Parameters.Add(new()
            {
                ParameterName = $"@{nameof(badRoute.GpsAltitude)}",
                Value = (object?) badRoute.GpsAltitude ?? System.DBNull.Value
            });

            // The statement adds exactly one row. An Id that is already present violates the
            // primary key, and the command throws.
            await command.ExecuteNonQueryAsync();
        }
    }
}
