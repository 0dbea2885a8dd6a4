/*
 * Stores MocAvo records in a SQLite table and reads them back. CreateTablesAsync creates the
 * table, GetAllAsync returns every row mapped by column position, InsertOrUpdateAsync writes a
 * whole record keyed by Id, and DeleteAsync removes all rows of one inspection. Each method
 * creates its own command on the shared connection and disposes it when done, so the table must
 * exist before the read and write methods run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models.Moc;
using Microsoft.Data.Sqlite;
using Cyvotro.Common.Extensions.Data;
using System.Data.Common;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class MocAvoDataAccessor : ICreateTables
    {
        /// <summary>
        /// Shared by every method; the shown methods only create commands on it and never open,
        /// close or dispose it.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Internal, so only code in the same assembly can construct the accessor.
        /// </summary>
        internal MocAvoDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Id and InspectionId use NOCASE, so GUID text matches regardless of letter case,
        /// including in DeleteAsync's WHERE filter.
        /// </summary>
        private const string MocAvoDdl = @"CREATE TABLE IF NOT EXISTS 'MocAvo' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'Photo' blob ,
'ReportedOn' datetime ,
'ReportedTo' varchar ,
'ReportedToSignature' blob ,
'InspectionId' varchar(36) COLLATE NOCASE );";

        public async Task CreateTablesAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = MocAvoDdl;
            // IF NOT EXISTS makes a repeat call a no-op; a table that already exists keeps its
            // columns unchanged.
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<MocAvo>> GetAllAsync()
        {
            await using SqliteCommand command = _connection.CreateCommand();
            command.CommandText = "select * from MocAvo;";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Reads by ordinal, 0 Id through 5 InspectionId, so it matches select * only while the
        /// table's column order equals MocAvoDdl.
        /// </summary>
        private static async Task<List<MocAvo>> FromDataReader(DbDataReader reader)
        {
            var mocAvos = new List<MocAvo>();
            while (await reader.ReadAsync())
            {
                MocAvo mocAvo = new MocAvo
                {
                    Id = reader.GetGuid(0),
                    Photo = reader.GetByteArrayOrDefault(1),
                    ReportedOn = reader.GetNullableDateTime(2),
                    ReportedTo = reader.GetStringOrDefault(3),
                    ReportedToSignature = reader.GetByteArrayOrDefault(4),
                    InspectionId = reader.GetGuid(5)
                };
                mocAvos.Add(mocAvo);
            }
            return mocAvos;
        }

        public async Task InsertOrUpdateAsync(MocAvo avo)
        {
            await using SqliteCommand command = _connection.CreateCommand();
            // REPLACE deletes any row with the same Id and inserts this one, so every column is
            // overwritten rather than merged.
            command.CommandText = @"REPLACE INTO MocAvo (Id, Photo, ReportedOn, ReportedTo, ReportedToSignature, InspectionId) 
VALUES (@Id, @Photo, @ReportedOn, @ReportedTo, @ReportedToSignature, @InspectionId);";
            command.AddParameter("@Id", avo.Id);
            command.AddParameter("@Photo", avo.Photo);
            command.AddParameter("@ReportedOn", avo.ReportedOn);
            command.AddParameter("@ReportedTo", avo.ReportedTo);
            command.AddParameter("@ReportedToSignature", avo.ReportedToSignature);
            command.AddParameter("@InspectionId", avo.InspectionId);
            await command.ExecuteNonQueryAsync();
        }
        public async Task DeleteAsync(Guid inspectionId)
        {
            await using SqliteCommand command = _connection.CreateCommand();
            // Removes every MocAvo row of the inspection; no matching rows is not an error.
            command.CommandText = @"DELETE FROM MocAvo WHERE InspectionId = @inspectionId;";
            command.AddParameter("@inspectionId", inspectionId);
            await command.ExecuteNonQueryAsync();
        }
    }
}
