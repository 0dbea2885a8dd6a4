/*
 * Keeps OpenEndedLineNotTagged records in their own SQLite table, using the same flow as the
 * open-ended line accessor: CreateTablesAsync makes the table, GetAllAsync reads every row through
 * FromDataReader by ordinal, and InsertOrUpdateAsync writes one record with REPLACE. Every method
 * creates and disposes its own command on the shared connection. This table has two component
 * columns that the other one lacks, and its column order is different, so ordinals cannot be
 * copied between the two accessors.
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
    public class OpenEndedLineNotTaggedDataAccessor : ICreateTables
    {
        readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// This column order differs from OpenEndedLine. ReferenceComponentId and ReferenceLocation
        /// come straight after Id, and ComponentTypeId and ComponentSizeId sit between
        /// ReportedToSignature and ReportedOn, which pushes M21ConfPpm to ordinal 21 instead of 20.
        /// Id is COLLATE NOCASE, so Ids that differ only in letter case collide on the primary key.
        /// IF NOT EXISTS leaves an existing table's layout unchanged.
        /// </summary>
        const string OpenEndedLineNotTaggedDdl = @"CREATE TABLE IF NOT EXISTS 'OpenEndedLineNotTagged' (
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
'PotentialVocLine' integer ,
'CapInstalled' integer ,
'PlugInstalled' integer ,
'CapMissing' integer ,
'PlugMissing' integer ,
'DoubleBlockedAndClosed' integer ,
'ReportedToSignature' blob ,
'ComponentTypeId' varchar(36) COLLATE NOCASE ,
'ComponentSizeId' varchar(36) COLLATE NOCASE ,
'ReportedOn' datetime ,
'ReportedTo' varchar ,
'M21ConfPpm' float );";

        internal OpenEndedLineNotTaggedDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Repeated calls do nothing once the table exists, because of IF NOT EXISTS in the DDL.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = OpenEndedLineNotTaggedDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Without an ORDER BY, row order is whatever SQLite returns; an empty table yields an
        /// empty list.
        /// </summary>
        public async Task<List<OpenEndedLineNotTagged>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();

            command.CommandText = "select * from OpenEndedLineNotTagged;";

            // The reader stays open until FromDataReader has consumed all rows, and is disposed
            // after that.
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        static async Task<List<OpenEndedLineNotTagged>> FromDataReader(DbDataReader reader)
        {
            var list = new List<OpenEndedLineNotTagged>();
            while (await reader.ReadAsync())
            {
                // Ordinals follow this table's DDL, not OpenEndedLine's. ReferenceComponentId is
                // ordinal 1 here but 15 in the other table. ComponentTypeId, at ordinal 17, uses
                // the plain GetGuid like Id and ReportedById, so the mapping expects it to hold a
                // value; ComponentSizeId, at ordinal 18, goes through the nullable helper instead.
                var item = new OpenEndedLineNotTagged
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
                    PotentialVocLine = reader.GetBoolean(10),
                    CapInstalled = reader.GetBoolean(11),
                    PlugInstalled = reader.GetBoolean(12),
                    CapMissing = reader.GetBoolean(13),
                    PlugMissing = reader.GetBoolean(14),
                    DoubleBlockedAndClosed = reader.GetBoolean(15),
                    ReportedToSignature = reader.GetByteArrayOrDefault(16),
                    ComponentTypeId = reader.GetGuid(17),
                    ComponentSizeId = reader.GetNullableGuid(18),
                    ReportedOn = reader.GetNullableDateTime(19),
                    ReportedTo = reader.GetStringOrDefault(20),
                    M21ConfPpm = reader.GetNullableDouble(21),
                };
                list.Add(item);
            }
            return list;
        }

        public async Task InsertOrUpdateAsync(OpenEndedLineNotTagged oel)
        {
            await using var command = _connection.CreateCommand();
            // REPLACE removes any row with a conflicting Id and then inserts the new one, so an
            // existing record has all twenty-two columns rewritten from oel. The statement's
            // column list and parameter names must stay in step with the DDL and with
            // FromDataReader.
            command.CommandText = "REPLACE INTO OpenEndedLineNotTagged (Id, ReferenceComponentId, ReferenceLocation, DateReported, ReportedById, Photo, Latitude, Longitude, GpsAccuracy, GpsAltitude, PotentialVocLine, CapInstalled, PlugInstalled, CapMissing, PlugMissing, DoubleBlockedAndClosed, ReportedToSignature, ComponentTypeId, ComponentSizeId, ReportedOn, ReportedTo, M21ConfPpm) VALUES (@Id, @ReferenceComponentId, @ReferenceLocation, @DateReported, @ReportedById, @Photo, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude, @PotentialVocLine, @CapInstalled, @PlugInstalled, @CapMissing, @PlugMissing, @DoubleBlockedAndClosed, @ReportedToSignature, @ComponentTypeId, @ComponentSizeId, @ReportedOn, @ReportedTo, @M21ConfPpm);";

            command.AddParameter("@Id", oel.Id);
            command.AddParameter("@ReferenceComponentId", oel.ReferenceComponentId);
            command.AddParameter("@ReferenceLocation", oel.ReferenceLocation);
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
            command.AddParameter("@ReportedToSignature", oel.ReportedToSignature);
            command.AddParameter("@ComponentTypeId", oel.ComponentTypeId);
            command.AddParameter("@ComponentSizeId", oel.ComponentSizeId);
            command.AddParameter("@ReportedOn", oel.ReportedOn);
            command.AddParameter("@ReportedTo", oel.ReportedTo);
            command.AddParameter("@M21ConfPpm", oel.M21ConfPpm);

            await command.ExecuteNonQueryAsync();
        }

    }
}
