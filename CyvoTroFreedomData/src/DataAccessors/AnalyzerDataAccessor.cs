/*
 * Stores analyzer records in the SQLite table 'Analyzer', one row per analyzer keyed by Id.
 * CreateTablesAsync must run before any read or write. The reads run 'select *' and hand each row
 * to FromDataReader, which maps the columns by position, while InsertOrUpdateAsync writes all nine
 * columns at once. Every command is created from the shared connection and disposed when its
 * method returns.
 */
using Cyvotro.Common.Extensions.Data;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Holds no cache, so every call reads or writes the database directly, and two calls can see
    /// different rows if a write happens between them.
    /// </summary>
    public class AnalyzerDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// The readers below read by position, so the column order here must stay as it is.
        /// </summary>
        private const string AnalyzerDdl = @"CREATE TABLE IF NOT EXISTS 'Analyzer' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'SerialNumber' varchar ,
'Model' varchar ,
'AnalyzerModelId' varchar(36) COLLATE NOCASE ,
'TypeId' varchar(36) COLLATE NOCASE ,
'PegFactor' integer ,
'AllowManualEntry' integer ,
'CalibrationLog' blob ,
'IsNew' integer );";

        internal AnalyzerDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = AnalyzerDdl;
            // IF NOT EXISTS turns a repeat call into a no-op; it never alters the columns of a
            // table that already exists.
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Blocking twin of GetAllAsync. An empty table gives an empty list, and rows come back in
        /// whatever order SQLite returns them.
        /// </summary>
        public List<Analyzer> GetAll()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "select * from Analyzer;";
            using var reader = command.ExecuteReader();
            var result = new List<Analyzer>();
            while (reader.Read())
            {
                result.Add(FromDataReader(reader));
            }
            return result;
        }

        public async Task<List<Analyzer>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from Analyzer;";
            await using var reader = await command.ExecuteReaderAsync();
            var result = new List<Analyzer>();
            while (await reader.ReadAsync())
            {
                result.Add(FromDataReader(reader));
            }
            return result;
        }

        /// <summary>
        /// Finds the analyzer by its serial number; null when none is stored.
        /// </summary>
        public async Task<Analyzer> GetAsync(string serialNumber)
        {
            await using var command = _connection.CreateCommand();
            // SerialNumber has no NOCASE collation, so the match is case-sensitive. If several
            // rows share the serial number, only the first row read is returned.
            command.CommandText = "select * from Analyzer where SerialNumber = @serialNumber;";
            command.AddParameter("@serialNumber", serialNumber);
            await using var reader = await command.ExecuteReaderAsync();
            return await reader.ReadAsync() ? FromDataReader(reader) : null;
        }

        public async Task InsertOrUpdateAsync(Analyzer analyzer)
        {
            await using var command = _connection.CreateCommand();
            // REPLACE deletes any existing row with the same Id and inserts this one, so all nine
            // columns take the object's values. With a new Id it acts as a plain insert.
            command.CommandText = "REPLACE INTO Analyzer (Id, SerialNumber, Model, AnalyzerModelId, TypeId, PegFactor, AllowManualEntry, CalibrationLog, IsNew) " +
                                  "VALUES (@Id, @SerialNumber, @Model, @AnalyzerModelId, @TypeId, @PegFactor, @AllowManualEntry, @CalibrationLog, @IsNew);";
            command.AddParameter("@Id", analyzer.Id);
            command.AddParameter("@SerialNumber", analyzer.SerialNumber);
            command.AddParameter("@Model", analyzer.Model);
            command.AddParameter("@AnalyzerModelId", analyzer.AnalyzerModelId);
            command.AddParameter("@TypeId", analyzer.TypeId);
            command.AddParameter("@PegFactor", analyzer.PegFactor);
            command.AddParameter("@AllowManualEntry", analyzer.AllowManualEntry);
            command.AddParameter("@CalibrationLog", analyzer.CalibrationLog);
            command.AddParameter("@IsNew", analyzer.IsNew);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Maps columns 0 to 8 in the DDL order. Only Id uses a plain GetGuid; every other column
        /// goes through an OrDefault reader, the form used for columns that may hold null.
        /// </summary>
        private static Analyzer FromDataReader(SqliteDataReader reader)
        {
            return new Analyzer
            {
                Id = reader.GetGuid(0),
                SerialNumber = reader.GetStringOrDefault(1),
                Model = reader.GetStringOrDefault(2),
                AnalyzerModelId = reader.GetGuidOrDefault(3),
                TypeId = reader.GetGuidOrDefault(4),
                PegFactor = reader.GetInt32OrDefault(5),
                AllowManualEntry = reader.GetBooleanOrDefault(6),
                CalibrationLog = reader.GetByteArrayOrDefault(7),
                IsNew = reader.GetBooleanOrDefault(8),
            };
        }
    }
}
