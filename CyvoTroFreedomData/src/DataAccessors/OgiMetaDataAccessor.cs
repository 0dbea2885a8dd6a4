/*
 * Persists OGIMeta records, one per Id, in a SQLite table and reads them back. CreateTablesAsync
 * creates the table, and GetAllAsync returns every row through FromDataReader, which maps columns
 * by position and turns the stored audit status text into the ImageAuditStatus enum.
 * InsertOrUpdateAsync replaces a row by Id, and DeleteAsync removes all rows of one inspection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class OgiMetaDataAccessor : ICreateTables
    {
        /// <summary>
        /// Shared by every method; the shown methods only create commands on it and never open,
        /// close or dispose it.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        internal OgiMetaDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Column order here fixes the ordinals 0 to 8 that FromDataReader reads; Id, InspectionId
        /// and Timestamp are the only columns read without a null check.
        /// </summary>
        private const string OgiMetaDdl =
            @"CREATE TABLE IF NOT EXISTS 'OGIMeta' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'InspectionId' varchar(36) COLLATE NOCASE ,
'ImageStartTime' datetime ,
'ImageEndTime' datetime ,
'VideoStartTime' datetime ,
'VideoEndTime' datetime ,
'Timestamp' datetime ,
'ImageAuditStatus' varchar ,
'ImageAuditUser' varchar );";

        public async Task CreateTablesAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = OgiMetaDdl;
            // IF NOT EXISTS makes a repeat call a no-op; a table that already exists keeps its
            // columns unchanged.
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<OGIMeta>> GetAllAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = "select * from OGIMeta;";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Reads every row of the open reader into a new list, giving an empty list when the table
        /// has no rows.
        /// </summary>
        private static async Task<List<OGIMeta>> FromDataReader(DbDataReader reader)
        {
            var ogiMetas = new List<OGIMeta>();
            while (await reader.ReadAsync())
            {
                // ImageAuditStatus: a NULL column gives ImageAuditStatus.None, otherwise
                // Enum.Parse accepts a member name (case-sensitive) or a numeric string. Any other
                // text throws ArgumentException, which aborts the whole read.
                var ogiMeta = new OGIMeta
                {
                    Id = reader.GetGuid(0),
                    InspectionId = reader.GetGuid(1),
                    ImageStartTime = reader.GetNullableDateTime(2),
                    ImageEndTime = reader.GetNullableDateTime(3),
                    VideoStartTime = reader.GetNullableDateTime(4),
                    VideoEndTime = reader.GetNullableDateTime(5),
                    Timestamp = reader.GetDateTime(6),
                    ImageAuditStatus = reader.IsDBNull(7) ? ImageAuditStatus.None : Enum.Parse<ImageAuditStatus>(reader.GetString(7)),
                    ImageAuditUser = reader.GetStringOrDefault(8)
                };
                ogiMetas.Add(ogiMeta);
            }
            return ogiMetas;
        }
        public async Task DeleteAsync(Guid inspectionId)
        {
            await using SqliteCommand command = _connection.CreateCommand();
            // Removes every OGIMeta row of the inspection, matching InspectionId
            // case-insensitively through its NOCASE collation; no matching rows is not an error.
            command.CommandText = @"DELETE FROM OGIMeta WHERE InspectionId = @inspectionId;";
            command.AddParameter("@inspectionId", inspectionId);
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertOrUpdateAsync(OGIMeta ogiMeta)
        {
            await using SqliteCommand command = _connection.CreateCommand();
            // REPLACE deletes any row with the same Id and inserts this one, so every column is
            // overwritten rather than merged.
            command.CommandText = @"REPLACE INTO OGIMeta (Id, InspectionId, ImageStartTime, ImageEndTime, VideoStartTime, VideoEndTime, Timestamp, ImageAuditStatus, ImageAuditUser) 
VALUES (@Id, @InspectionId, @ImageStartTime, @ImageEndTime, @VideoStartTime, @VideoEndTime, @Timestamp, @ImageAuditStatus, @ImageAuditUser);";
            command.AddParameter("@Id", ogiMeta.Id);
            command.AddParameter("@InspectionId", ogiMeta.InspectionId);
            command.AddParameter("@ImageStartTime", ogiMeta.ImageStartTime);
            command.AddParameter("@ImageEndTime", ogiMeta.ImageEndTime);
            command.AddParameter("@VideoStartTime", ogiMeta.VideoStartTime);
            command.AddParameter("@VideoEndTime", ogiMeta.VideoEndTime);
            command.AddParameter("@Timestamp", ogiMeta.Timestamp);
            // The enum is passed to AddParameter as it is; FromDataReader can read it back only if
            // it was stored as a member name or its number.
            command.AddParameter("@ImageAuditStatus", ogiMeta.ImageAuditStatus);
            command.AddParameter("@ImageAuditUser", ogiMeta.ImageAuditUser);
            await command.ExecuteNonQueryAsync();
        }
    }
}
