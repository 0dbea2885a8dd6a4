/*
 * Stores open-ended line records in a local SQLite table and reads them back. CreateTablesAsync
 * has to run first so the table exists. GetAllAsync then selects every row and passes the reader
 * to FromDataReader, which maps columns by position, and InsertOrUpdateAsync writes one record
 * with REPLACE. Each method builds and disposes its own command from the one shared connection.
 * The DDL column order, the ordinals in FromDataReader and the column list in the REPLACE
 * statement depend on each other, so they must change together.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models.Moc;
using Cyvotro.Common.Extensions.Data;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class OpenEndedLineDataAccessor : ICreateTables
    {
        /// <summary>
        /// Shared by every method; each call creates a fresh command from it rather than keeping
        /// one open.
        /// </summary>
        readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// Id is declared COLLATE NOCASE, so two Ids that differ only in letter case count as the
        /// same key: a REPLACE using the upper-case form of an existing lower-case Id overwrites
        /// that row instead of adding a second one. Flags are stored as integer columns. Because of
        /// IF NOT EXISTS, an existing table is left as it is, so adding or reordering columns here
        /// does not change a database that was already created.
        /// </summary>
        const string OpenEndedLineDdl = @"CREATE TABLE IF NOT EXISTS 'OpenEndedLine' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ComponentId' varchar(36) COLLATE NOCASE ,
'DateReported' datetime ,
'ReportedById' varchar(36) COLLATE NOCASE ,
'Photo' blob ,
'Latitude' float ,
'Longitude' float ,
'GpsAccuracy' float ,
'GpsAltitude' float ,
'PotentialVocLine' integer ,
'CapInstalled' integer ,
'PlugInstalled' integer ,
'CapMissing' integer ,
'PlugMissing' integer ,
'DoubleBlockedAndClosed' integer ,
'ReferenceComponentId' varchar(36) COLLATE NOCASE ,
'ReferenceLocation' varchar ,
'ReportedToSignature' blob ,
'ReportedOn' datetime ,
'ReportedTo' vchar ,
'M21ConfPpm' float );";

        internal OpenEndedLineDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = OpenEndedLineDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The query has no ORDER BY, so rows come back in whatever order SQLite yields them; an
        /// empty table gives an empty list.
        /// </summary>
        public async Task<List<OpenEndedLine>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();

            command.CommandText = "select * from OpenEndedLine;";

            // The reader is disposed only after FromDataReader has copied every row into the list,
            // so the returned objects no longer depend on the open reader.
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        static async Task<List<OpenEndedLine>> FromDataReader(DbDataReader reader)
        {
            var list = new List<OpenEndedLine>();
            while (await reader.ReadAsync())
            {
                // Each ordinal is the column's position in the DDL, since select * returns columns
                // in declaration order; for example, ordinal 9 is PotentialVocLine, the tenth
                // column. Id, ComponentId, DateReported, ReportedById and the flags use the plain
                // getters, which expect a value in the row, while the other columns go through the
                // imported extension helpers.
                var item = new OpenEndedLine
                {
                    Id = reader.GetGuid(0),
                    ComponentId = reader.GetGuid(1),
                    DateReported = reader.GetDateTime(2),
                    ReportedById = reader.GetGuid(3),
                    Photo = reader.GetByteArrayOrDefault(4),
                    Latitude = reader.GetNullableDecimal(5),
                    Longitude = reader.GetNullableDecimal(6),
                    GpsAccuracy = reader.GetNullableDecimal(7),
                    GpsAltitude = reader.GetNullableDecimal(8),
                    PotentialVocLine = reader.GetBoolean(9),
                    CapInstalled = reader.GetBoolean(10),
                    PlugInstalled = reader.GetBoolean(11),
                    CapMissing = reader.GetBoolean(12),
                    PlugMissing = reader.GetBoolean(13),
                    DoubleBlockedAndClosed = reader.GetBoolean(14),
                    ReferenceComponentId = reader.GetNullableGuid(15),
                    ReferenceLocation = reader.GetStringOrDefault(16),
                    ReportedToSignature = reader.GetByteArrayOrDefault(17),
                    ReportedOn = reader.GetNullableDateTime(18),
                    ReportedTo = reader.GetStringOrDefault(19),
                    M21ConfPpm = reader.GetNullableDouble(20),
                };
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// REPLACE deletes any row whose Id conflicts with oel.Id and then inserts a new one. A
        /// call therefore either adds a record or rewrites every column from oel, and no column
        /// keeps its old stored value. Each parameter name must match its placeholder in the
        /// statement text exactly.
        /// </summary>
        public async Task InsertOrUpdateAsync(OpenEndedLine oel)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "REPLACE INTO OpenEndedLine (Id, ComponentId, DateReported, ReportedById, Photo, Latitude, Longitude, GpsAccuracy, GpsAltitude, PotentialVocLine, CapInstalled, PlugInstalled, CapMissing, PlugMissing, DoubleBlockedAndClosed, ReferenceComponentId, ReferenceLocation, ReportedToSignature, ReportedOn, ReportedTo, M21ConfPpm) VALUES (@Id, @ComponentId, @DateReported, @ReportedById, @Photo, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude, @PotentialVocLine, @CapInstalled, @PlugInstalled, @CapMissing, @PlugMissing, @DoubleBlockedAndClosed, @ReferenceComponentId, @ReferenceLocation, @ReportedToSignature, @ReportedOn, @ReportedTo, @M21ConfPpm);";

            command.AddParameter("@Id", oel.Id);
            command.AddParameter("@ComponentId", oel.ComponentId);
            command.AddParameter("@DateReported", oel.DateReported);
            command.AddParameter("@ReportedById", oel.ReportedById);
            command.AddParameter("@Photo", oel.Photo);
            command.AddParameter("@Latitude", oel.Latitude);
            command.AddParameter("@Longitude", oel.Longitude);
            command.AddParameter("@GpsAccuracy", oel.GpsAccuracy);
            command.AddParameter("@GpsAltitude", oel.GpsAltitude);
            command.AddParameter("@PotentialVocLine", oel.PotentialVocLine);
            command.AddParameter("@CapInstalled", oel.CapInstalled);
            command.AddParameter("@PlugInstalled", oel.PlugInstalled);
            command.AddParameter("@CapMissing", oel.CapMissing);
            command.AddParameter("@PlugMissing", oel.PlugMissing);
            command.AddParameter("@DoubleBlockedAndClosed", oel.DoubleBlockedAndClosed);
            command.AddParameter("@ReferenceComponentId", oel.ReferenceComponentId);
            command.AddParameter("@ReferenceLocation", oel.ReferenceLocation);
            command.AddParameter("@ReportedToSignature", oel.ReportedToSignature);
            command.AddParameter("@ReportedOn", oel.ReportedOn);
            command.AddParameter("@ReportedTo", oel.ReportedTo);
            command.AddParameter("@M21ConfPpm", oel.M21ConfPpm);

            await command.ExecuteNonQueryAsync();
        }

    }
}
