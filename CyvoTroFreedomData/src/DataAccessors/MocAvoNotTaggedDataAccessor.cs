/*
 * Creates a SQLite table of MocAvoNotTagged records, reads every row back and adds new rows.
 * CreateTablesAsync must run first; GetAllAsync then returns all rows through FromDataReader,
 * which maps columns by position, and Insert adds one record. Writes are synchronous plain
 * inserts, and this class offers no update or delete path, so a stored record cannot be
 * overwritten through it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models.Moc;
using Microsoft.Data.Sqlite;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class MocAvoNotTaggedDataAccessor : ICreateTables
    {
        /// <summary>
        /// Shared by every method; the shown methods only create commands on it and never open,
        /// close or dispose it.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Internal, so only code in the same assembly can construct the accessor.
        /// </summary>
        internal MocAvoNotTaggedDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Nineteen columns; FromDataReader's ordinals 0 to 18 and Insert's column list both follow
        /// this order. The GUID columns use NOCASE so their text compares case-insensitively.
        /// </summary>
        private const string MocAvoNotTaggedDdl =
            @"CREATE TABLE IF NOT EXISTS 'MocAvoNotTagged' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ReferenceComponentId' varchar(36) COLLATE NOCASE ,
'ReferenceLocation' varchar ,
'DateReported' datetime ,
'ReportedById' varchar(36) COLLATE NOCASE ,
'Photo' blob ,
'Latitude' float ,
'Longitude' float ,
'GpsAccuracy' float ,
'GpsAltitude' float ,
'ReportedToSignature' blob ,
'ReportedOn' datetime ,
'ReportedTo' varchar ,
'Comments' varchar ,
'ComponentTypeId' varchar(36) COLLATE NOCASE ,
'ComponentSizeId' varchar(36) COLLATE NOCASE ,
'AttemptMethodId' varchar(36) COLLATE NOCASE ,
'M21ConfPpm' float ,
'AvoTypeId' varchar(36) COLLATE NOCASE );";

        public async Task CreateTablesAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = MocAvoNotTaggedDdl;
            // IF NOT EXISTS makes a repeat call a no-op; a table that already exists keeps its
            // columns unchanged.
            await command.ExecuteNonQueryAsync();
        }
        
        public async Task<List<MocAvoNotTagged>> GetAllAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = "select * from MocAvoNotTagged;";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            // The reader is disposed only after FromDataReader has consumed all rows, because the
            // await finishes inside the using scope.
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Id, DateReported, ReportedById, ComponentTypeId and AvoTypeId use the non-nullable
        /// getters; the optional columns go through the Nullable and OrDefault helpers. The float
        /// GPS columns are read as decimal, while M21ConfPpm is read as double.
        /// </summary>
        private static async Task<List<MocAvoNotTagged>> FromDataReader(DbDataReader reader)
        {
            var mocAvoNotTaggeds = new List<MocAvoNotTagged>();
            while (await reader.ReadAsync())
            {
                MocAvoNotTagged mocAvoNotTagged = new MocAvoNotTagged
                {
                    Id = reader.GetGuid(0),
                    ReferenceComponentId = reader.GetNullableGuid(1),
                    ReferenceLocation = reader.GetStringOrDefault(2),
                    DateReported = reader.GetDateTime(3),
                    ReportedById = reader.GetGuid(4),
                    Photo = reader.GetByteArrayOrDefault(5),
                    Latitude = reader.GetNullableDecimal(6),
                    Longitude = reader.GetNullableDecimal(7),
                    GpsAccuracy = reader.GetNullableDecimal(8),
                    GpsAltitude = reader.GetNullableDecimal(9),
                    ReportedToSignature = reader.GetByteArrayOrDefault(10),
                    ReportedOn = reader.GetNullableDateTime(11),
                    ReportedTo = reader.GetStringOrDefault(12),
                    Comments = reader.GetStringOrDefault(13),
                    ComponentTypeId = reader.GetGuid(14),
                    ComponentSizeId = reader.GetNullableGuid(15),
                    AttemptMethodId = reader.GetNullableGuid(16),
                    M21ConfPpm = reader.GetNullableDouble(17),
                    AvoTypeId = reader.GetGuid(18)
                };
                mocAvoNotTaggeds.Add(mocAvoNotTagged);
            }
            return mocAvoNotTaggeds;
        }

        /// <summary>
        /// Synchronous, unlike the class's other methods, so it blocks the caller until SQLite
        /// finishes. As a plain INSERT, an Id already in the table violates the primary key and
        /// raises a SqliteException instead of replacing the row.
        /// </summary>
        public void Insert(MocAvoNotTagged mocAvoNotTagged)
        {
            using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO MocAvoNotTagged (Id, ReferenceComponentId, ReferenceLocation, DateReported, ReportedById, Photo, Latitude, Longitude, GpsAccuracy, GpsAltitude, ReportedToSignature, ReportedOn, ReportedTo, Comments, ComponentTypeId, ComponentSizeId, AttemptMethodId, M21ConfPpm, AvoTypeId) 
VALUES (@Id, @ReferenceComponentId, @ReferenceLocation, @DateReported, @ReportedById, @Photo, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude, @ReportedToSignature, @ReportedOn, @ReportedTo, @Comments, @ComponentTypeId, @ComponentSizeId, @AttemptMethodId, @M21ConfPpm, @AvoTypeId);";
            // Each name must match an @ placeholder in the statement above; how null values are
            // bound is left to AddParameter.
            command.AddParameter("@Id", mocAvoNotTagged.Id);
            command.AddParameter("@ReferenceComponentId", mocAvoNotTagged.ReferenceComponentId);
            command.AddParameter("@ReferenceLocation", mocAvoNotTagged.ReferenceLocation);
            command.AddParameter("@DateReported", mocAvoNotTagged.DateReported);
            command.AddParameter("@ReportedById", mocAvoNotTagged.ReportedById);
            command.AddParameter("@Photo", mocAvoNotTagged.Photo);
            command.AddParameter("@Latitude", mocAvoNotTagged.Latitude);
            command.AddParameter("@Longitude", mocAvoNotTagged.Longitude);
            command.AddParameter("@GpsAccuracy", mocAvoNotTagged.GpsAccuracy);
            command.AddParameter("@GpsAltitude", mocAvoNotTagged.GpsAltitude);
            command.AddParameter("@ReportedToSignature", mocAvoNotTagged.ReportedToSignature);
            command.AddParameter("@ReportedOn", mocAvoNotTagged.ReportedOn);
            command.AddParameter("@ReportedTo", mocAvoNotTagged.ReportedTo);
            command.AddParameter("@Comments", mocAvoNotTagged.Comments);
            command.AddParameter("@ComponentTypeId", mocAvoNotTagged.ComponentTypeId);
            command.AddParameter("@ComponentSizeId", mocAvoNotTagged.ComponentSizeId);
            command.AddParameter("@AttemptMethodId", mocAvoNotTagged.AttemptMethodId);
            command.AddParameter("@M21ConfPpm", mocAvoNotTagged.M21ConfPpm);
            command.AddParameter("@AvoTypeId", mocAvoNotTagged.AvoTypeId);
            command.ExecuteNonQuery();
        }
    }
}
