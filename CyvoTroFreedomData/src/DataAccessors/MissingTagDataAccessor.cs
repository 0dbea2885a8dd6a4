/*
 * Keeps reports of missing tags in a local SQLite table, one row per report Id, recording the
 * component, when and by whom it was reported, and optional GPS readings. CreateTablesAsync
 * creates the table if it is absent. InsertOrUpdateAsync writes one report, replacing any row with
 * the same Id. GetAllAsync reads back every row through FromDataReader, which maps columns by
 * position.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using Cyvotro.Common.Extensions.Data;
using CyvoTro.Freedom.Data.Models.Moc;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class MissingTagDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// The column order here fixes the ordinals 0 to 7 that FromDataReader reads from select *,
        /// so adding or reordering columns shifts every later index. The GPS columns are declared
        /// float but are read back as nullable decimals.
        /// </summary>
        private const string MissingTagDdl = "CREATE TABLE IF NOT EXISTS 'MissingTag' (\r\nId varchar(36) primary key not null COLLATE NOCASE ,\r\nComponentId varchar(36) COLLATE NOCASE ,\r\nDateReported datetime ,\r\nReportedById varchar(36) COLLATE NOCASE ,\r\nLatitude float ,\r\nLongitude float ,\r\nGpsAccuracy float ,\r\nGpsAltitude float );";

        internal MissingTagDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }
        
        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = MissingTagDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<MissingTag>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from MissingTag;";
            await using var reader = await command.ExecuteReaderAsync();
            // FromDataReader is awaited inside the using scope, so the reader is fully consumed
            // before it is disposed. An empty table yields an empty list rather than null.
            return await FromDataReader(reader);
        }

        private static async Task<List<MissingTag>> FromDataReader(DbDataReader reader)
        {
            var missingTags = new List<MissingTag>();
            while (await reader.ReadAsync())
            {
                // ComponentId, DateReported and ReportedById are read with non-nullable getters.
                // The four GPS values use nullable reads, so NULL in those columns loads as null.
                var missingTag = new MissingTag
                {
                    Id = reader.GetGuid(0),
                    ComponentId = reader.GetGuid(1),
                    DateReported = reader.GetDateTime(2),
                    ReportedById = reader.GetGuid(3),
                    Latitude = reader.GetNullableDecimal(4),
                    Longitude = reader.GetNullableDecimal(5),
                    GpsAccuracy = reader.GetNullableDecimal(6),
                    GpsAltitude = reader.GetNullableDecimal(7)
                };
                missingTags.Add(missingTag);
            }
            return missingTags;
        }

        public async Task InsertOrUpdateAsync(MissingTag missingTag)
        {
            await using var command = _connection.CreateCommand();
            // REPLACE INTO removes any row with the same Id before inserting. A resaved report
            // therefore overwrites all eight columns rather than merging with the stored values.
            command.CommandText = "REPLACE INTO MissingTag (Id, ComponentId, DateReported, ReportedById, Latitude, Longitude, GpsAccuracy, GpsAltitude) " +
                         "VALUES (@Id, @ComponentId, @DateReported, @ReportedById, @Latitude, @Longitude, @GpsAccuracy, @GpsAltitude);";
            command.AddParameter("@Id", missingTag.Id);
            command.AddParameter("@ComponentId", missingTag.ComponentId);
            command.AddParameter("@DateReported", missingTag.DateReported);
            command.AddParameter("@ReportedById", missingTag.ReportedById);
            command.AddParameter("@Latitude", missingTag.Latitude);
            command.AddParameter("@Longitude", missingTag.Longitude);
            command.AddParameter("@GpsAccuracy", missingTag.GpsAccuracy);
            command.AddParameter("@GpsAltitude", missingTag.GpsAltitude);
            await command.ExecuteNonQueryAsync();
        }
    }
}
