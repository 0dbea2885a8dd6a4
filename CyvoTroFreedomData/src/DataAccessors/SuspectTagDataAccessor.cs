/*
 * Stores SuspectTag records, one row per tag, in a SQLite table. CreateTablesAsync creates the
 * table if absent, InsertAsync writes a single tag with its optional photo and GPS fields, and
 * GetAllAsync reads every row back through FromDataReader. Each call builds its own command on the
 * shared MobileDatabaseConnection. Unlike the batch insert in the Stream accessor, InsertAsync
 * uses no explicit transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Data.Extensions;

using Cyvotro.Common.Extensions.Data;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class SuspectTagDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Id is the primary key and NOT NULL, so inserting a tag whose Id already exists fails
        /// with a constraint error and nothing is written. NumberOfComponents is declared with no
        /// type, so SQLite gives it no type affinity and it keeps whatever storage class is bound
        /// to it.
        /// </summary>
        private const string SuspectTagDdl = @"CREATE TABLE IF NOT EXISTS 'SuspectTag' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ComponentId' varchar(36) COLLATE NOCASE ,
'NumberOfComponents' ,
'DateReported' datetime ,
'ReportedById' varchar(36) COLLATE NOCASE ,
'Photo' blob ,
'Latitude' float ,
'Longitude' float ,
'GpsAccuracy' float ,
'GpsAltitude' float );";

        internal SuspectTagDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = SuspectTagDdl; //Create SuspectTag if it does not exist
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<SuspectTag>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from SuspectTag;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Positional reads follow the column order of SuspectTagDdl; adding or reordering columns
        /// there means updating these indexes. ComponentId, ReportedById and
        /// DateReported use non-null getters, so a NULL in any of them throws while reading.
        /// </summary>
        private static async Task<List<SuspectTag>> FromDataReader(DbDataReader reader)
        {
            var result = new List<SuspectTag>();
            while (await reader.ReadAsync())
            {
                var tag = new SuspectTag
                {
                    Id = reader.GetGuid(0),
                    ComponentId = reader.GetGuid(1),
                    NumberOfComponents = reader.IsDBNull(2) ? null : reader.GetString(2),
                    DateReported = reader.GetDateTime(3),
                    ReportedById = reader.GetGuid(4),
                    Photo = reader.GetByteArrayOrDefault(5),
                    Latitude = reader.GetNullableDecimal(6),
                    Longitude = reader.GetNullableDecimal(7),
                    GpsAccuracy = reader.GetNullableDecimal(8),
                    GpsAltitude = reader.GetNullableDecimal(9)
                };
                result.Add(tag);
            }
            return result;
        }

        /// <summary>
        /// Names the columns explicitly, so the insert keeps working if the DDL order changes. The
        /// positional reads in FromDataReader still have to be updated in that case.
        /// </summary>
        public async Task InsertAsync(SuspectTag suspectTag)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO SuspectTag(Id, ComponentId, NumberOfComponents, DateReported, ReportedById, Photo, Latitude, Longitude, GpsAccuracy, GpsAltitude) " +
                                  "VALUES (@Id, @ComponentId, @NumberOfComponents, @DateReported, @ReportedById, @Photo, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude);";

            var id = command.CreateParameter(); id.ParameterName = "@Id"; id.Value = suspectTag.Id; command.Parameters.Add(id);
            var comp = command.CreateParameter(); comp.ParameterName = "@ComponentId"; comp.Value = suspectTag.ComponentId; command.Parameters.Add(comp);
            // Each optional value is mapped to DBNull when null, because the parameter needs
            // DBNull to write SQL NULL. For example, a Latitude of null boxes to a null object,
            // the ?? yields DBNull.Value, and the row stores NULL. A Latitude of 12.5 boxes to a
            // decimal and is bound as is.
            var num = command.CreateParameter(); num.ParameterName = "@NumberOfComponents"; num.Value = suspectTag.NumberOfComponents ?? (object)DBNull.Value; command.Parameters.Add(num);
            // DateReported, ComponentId and ReportedById are bound without null mapping.
            // FromDataReader reads these three with non-null getters.
            var date = command.CreateParameter(); date.ParameterName = "@DateReported"; date.Value = suspectTag.DateReported; command.Parameters.Add(date);
            var reported = command.CreateParameter(); reported.ParameterName = "@ReportedById"; reported.Value = suspectTag.ReportedById; command.Parameters.Add(reported);
            var photo = command.CreateParameter(); photo.ParameterName = "@Photo"; photo.Value = suspectTag.Photo ?? (object)DBNull.Value; command.Parameters.Add(photo);
            var lat = command.CreateParameter(); lat.ParameterName = "@Latitude"; lat.Value = (object)suspectTag.Latitude ?? DBNull.Value; command.Parameters.Add(lat);
            var lon = command.CreateParameter(); lon.ParameterName = "@Longitude"; lon.Value = (object)suspectTag.Longitude ?? DBNull.Value; command.Parameters.Add(lon);
            var acc = command.CreateParameter(); acc.ParameterName = "@GpsAccuracy"; acc.Value = (object)suspectTag.GpsAccuracy ?? DBNull.Value; command.Parameters.Add(acc);
            var alt = command.CreateParameter(); alt.ParameterName = "@GpsAltitude"; alt.Value = (object)suspectTag.GpsAltitude ?? DBNull.Value; command.Parameters.Add(alt);

            // Runs as a single statement, so a failure leaves no partial row.
            await command.ExecuteNonQueryAsync();
        }
    }
}
