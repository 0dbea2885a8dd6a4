/*
 * Stores confined space definitions and their records in SQLite through a shared
 * MobileDatabaseConnection, and reads them back. CreateTablesAsync creates both tables if they are
 * missing. InsertAllAsync bulk-loads ConfinedSpace rows in one transaction, reusing a single
 * parameterized command, and GetAsync reads one of those rows back by Id. ConfinedSpaceRecord rows
 * are written one at a time by InsertOrUpdateAsync and read back together through
 * GetAllResultsAsync and RecordFromDataReader. Both readers work by column position, so they
 * depend on the column order written in the two DDL constants.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Cyvotro.Common.Extensions.Data;
using System.Linq;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Owns the schema and SQL for the two confined space tables, and creates them through
    /// ICreateTables.CreateTablesAsync.
    /// </summary>
    public class ConfinedSpaceDataAccessor : ICreateTables
    {
        /// <summary>
        /// The only database handle the class has. InsertAllAsync uses both its CreateCommand and
        /// its underlying Connection.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Internal, so instances can only be created inside this assembly, which supplies the
        /// shared connection.
        /// </summary>
        internal ConfinedSpaceDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Ids are 36-character text with COLLATE NOCASE, so lookups and primary key clashes ignore
        /// letter case. Flags are stored as integers (0 or 1). GetAsync reads columns by the
        /// positions fixed here, so inserting or reordering a column shifts every later index
        /// there.
        /// </summary>
        private const string ConfinedSpaceDdl =
            @"CREATE TABLE IF NOT EXISTS 'ConfinedSpace' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'SysCode' varchar ,
'Code' varchar ,
'Desc' varchar ,
'Rank' integer ,
'IsDeleted' integer ,
'IsDeletable' integer ,
'IsReadOnly' integer ,
'LocationUnitId' varchar(36) COLLATE NOCASE ,
'CustomerIdNumber' varchar ,
'FireWatchRequired' integer ,
'FireWatchSignatureRequired' integer ,
'Notice' varchar ,
'PermitNumberRequired' integer ,
'PermitSignatureRequired' integer ,
'TimeKeeperRequired' integer ,
'TimeKeeperSignatureRequired' integer );";

        /// <summary>
        /// Signatures are stored as blobs, and the three ids use the same NOCASE text form as
        /// ConfinedSpace. RecordFromDataReader reads indexes 0 to 10 in exactly this column order.
        /// </summary>
        private const string ConfinedSpaceRecordDdl =
            @"CREATE TABLE IF NOT EXISTS 'ConfinedSpaceRecord' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'ConfinedSpaceId' varchar(36) COLLATE NOCASE ,
'ChateauUserId' varchar(36) COLLATE NOCASE ,
'StartTime' datetime ,
'EndTime' datetime ,
'PermitNumber' varchar ,
'PermitSignature' blob,
'FireWatch' varchar ,
'FireWatchSignature' blob,
'TimeKeeper' varchar ,
'TimeKeeperSignature' blob );";

        /// <summary>
        /// Because both statements use IF NOT EXISTS, repeated calls leave existing tables and
        /// their rows untouched. If the first statement throws, the second table is never created.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using (var confinedSpaceCommand = _connection.CreateCommand())
            {
                confinedSpaceCommand.CommandText = ConfinedSpaceDdl;
                await confinedSpaceCommand.ExecuteNonQueryAsync();
                // The second command is nested inside the first using block, so it runs only after
                // the ConfinedSpace table statement has completed.
                await using (var confinedSpaceRecordCommand = _connection.CreateCommand())
                {
                    confinedSpaceRecordCommand.CommandText = ConfinedSpaceRecordDdl;
                    await confinedSpaceRecordCommand.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// All rows go in as one transaction. Because this is a plain INSERT, a row whose Id
        /// (compared case-insensitively) already exists raises a constraint error. That ends the
        /// loop before Commit, and disposing the uncommitted transaction rolls back every row of
        /// the batch. An empty list commits an empty transaction.
        /// </summary>
        public async Task InsertAllAsync(List<ConfinedSpace> confinedSpaces)
        {
            // Of the methods here, this is the only one that opens the connection itself before
            // using it.
            await _connection.OpenAsync();
            // The transaction is begun on the underlying SqliteConnection, not on the wrapper.
            await using (var transaction = _connection.Connection.BeginTransaction())
            {
                await using (var command = _connection.CreateCommand())
                {
                    command.CommandText =
                        @"INSERT INTO ConfinedSpace (Id, SysCode, Code, Desc, Rank, IsDeleted, IsDeletable, IsReadOnly, LocationUnitId, CustomerIdNumber, FireWatchRequired, FireWatchSignatureRequired, Notice, PermitNumberRequired, PermitSignatureRequired, TimeKeeperRequired, TimeKeeperSignatureRequired) VALUES (@Id, @SysCode, @Code, @Desc, @Rank, @IsDeleted, @IsDeletable, @IsReadOnly, @LocationUnitId, @CustomerIdNumber, @FireWatchRequired, @FireWatchSignatureRequired, @Notice, @PermitNumberRequired, @PermitSignatureRequired, @TimeKeeperRequired, @TimeKeeperSignatureRequired);";
                    // Microsoft.Data.Sqlite refuses to run a command on a connection with a
                    // pending transaction unless the command is given that transaction.
                    command.Transaction = transaction;
                    // Each parameter is created once and registered by name. The loop below only
                    // overwrites the values, so the same prepared command is reused for every row.
                    var id = command.CreateParameter();
                    id.ParameterName = "@Id";
                    command.Parameters.Add(id);
                    var sysCode = command.CreateParameter();
                    sysCode.ParameterName = "@SysCode";
                    command.Parameters.Add(sysCode);
                    var code = command.CreateParameter();
                    code.ParameterName = "@Code";
                    command.Parameters.Add(code);
                    var desc = command.CreateParameter();
                    desc.ParameterName = "@Desc";
                    command.Parameters.Add(desc);
                    var rank = command.CreateParameter();
                    rank.ParameterName = "@Rank";
                    command.Parameters.Add(rank);
                    var isDeleted = command.CreateParameter();
                    isDeleted.ParameterName = "@IsDeleted";
                    command.Parameters.Add(isDeleted);
                    var isDeletable = command.CreateParameter();
                    isDeletable.ParameterName = "@IsDeletable";
                    command.Parameters.Add(isDeletable);
                    var isReadOnly = command.CreateParameter();
                    isReadOnly.ParameterName = "@IsReadOnly";
                    command.Parameters.Add(isReadOnly);
                    var locationUnitId = command.CreateParameter();
                    locationUnitId.ParameterName = "@LocationUnitId";
                    command.Parameters.Add(locationUnitId);
                    var customerIdNumber = command.CreateParameter();
                    customerIdNumber.ParameterName = "@CustomerIdNumber";
                    command.Parameters.Add(customerIdNumber);
                    var fireWatchRequired = command.CreateParameter();
                    fireWatchRequired.ParameterName = "@FireWatchRequired";
                    command.Parameters.Add(fireWatchRequired);
                    var fireWatchSignatureRequired = command.CreateParameter();
                    fireWatchSignatureRequired.ParameterName = "@FireWatchSignatureRequired";
                    command.Parameters.Add(fireWatchSignatureRequired);
                    var notice = command.CreateParameter();
                    notice.ParameterName = "@Notice";
                    command.Parameters.Add(notice);
                    var permitNumberRequired = command.CreateParameter();
                    permitNumberRequired.ParameterName = "@PermitNumberRequired";
                    command.Parameters.Add(permitNumberRequired);
                    var permitSignatureRequired = command.CreateParameter();
                    permitSignatureRequired.ParameterName = "@PermitSignatureRequired";
                    command.Parameters.Add(permitSignatureRequired);
                    var timeKeeperRequired = command.CreateParameter();
                    timeKeeperRequired.ParameterName = "@TimeKeeperRequired";
                    command.Parameters.Add(timeKeeperRequired);
                    var timeKeeperSignatureRequired = command.CreateParameter();
                    timeKeeperSignatureRequired.ParameterName = "@TimeKeeperSignatureRequired";
                    command.Parameters.Add(timeKeeperSignatureRequired);

                    // Every parameter is reassigned on each pass, so no value from the previous
                    // row carries into the next.
                    foreach (var confinedSpace in confinedSpaces)
                    {
                        id.Value = confinedSpace.Id;
                        // An ADO.NET parameter needs DBNull.Value rather than a C# null to write
                        // SQL NULL, so each nullable string falls back to DBNull.
                        sysCode.Value = confinedSpace.SysCode ?? (object)DBNull.Value;
                        code.Value = confinedSpace.Code ?? (object)DBNull.Value;
                        desc.Value = confinedSpace.Desc ?? (object)DBNull.Value;
                        // Rank and the boolean flags are bound directly. SQLite stores the
                        // booleans in the integer columns as 0 or 1, and GetAsync reads them back
                        // with GetBoolean.
                        rank.Value = confinedSpace.Rank;
                        isDeleted.Value = confinedSpace.IsDeleted;
                        isDeletable.Value = confinedSpace.IsDeletable;
                        isReadOnly.Value = confinedSpace.IsReadOnly;
                        locationUnitId.Value = confinedSpace.LocationUnitId;
                        // The string fields are mapped to DBNull when they are null, and GetAsync
                        // reads them back with GetStringOrDefault.
                        customerIdNumber.Value = confinedSpace.CustomerIdNumber ?? (object)DBNull.Value;
                        fireWatchRequired.Value = confinedSpace.FireWatchRequired;
                        fireWatchSignatureRequired.Value = confinedSpace.FireWatchSignatureRequired;
                        notice.Value = confinedSpace.Notice ?? (object)DBNull.Value;
                        permitNumberRequired.Value = confinedSpace.PermitNumberRequired;
                        permitSignatureRequired.Value = confinedSpace.PermitSignatureRequired;
                        timeKeeperRequired.Value = confinedSpace.TimeKeeperRequired;
                        timeKeeperSignatureRequired.Value = confinedSpace.TimeKeeperSignatureRequired;
                        await command.ExecuteNonQueryAsync();
                    }
                    // Commit runs only after every row has succeeded, so either the whole list is
                    // stored or none of it is.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns every ConfinedSpaceRecord row, with no filter and no ORDER BY, so the order is
        /// whatever SQLite yields. An empty table gives an empty list, not null.
        /// </summary>
        public async Task<List<ConfinedSpaceRecord>> GetAllResultsAsync()
        {
            await using (var command = _connection.CreateCommand())
            {
                // select * returns the columns in their table order, which is the position mapping
                // RecordFromDataReader relies on.
                command.CommandText = "select * from ConfinedSpaceRecord;";
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    return await RecordFromDataReader(reader);
                }
            }
        }
        
        /// <summary>
        /// Builds one ConfinedSpaceRecord per row until ReadAsync returns false. The ids and times
        /// use the plain getters, while the text and blob columns use the OrDefault readers to
        /// match the DBNull values that InsertOrUpdateAsync writes for nulls.
        /// </summary>
        private static async Task<List<ConfinedSpaceRecord>> RecordFromDataReader(DbDataReader reader)
        {
            var records = new List<ConfinedSpaceRecord>();
            while (await reader.ReadAsync())
            {
                var record = new ConfinedSpaceRecord
                {
                    Id = reader.GetGuid(0),
                    ConfinedSpaceId = reader.GetGuid(1),
                    ChateauUserId = reader.GetGuid(2),
                    StartTime = reader.GetDateTime(3),
                    EndTime = reader.GetDateTime(4),
                    PermitNumber = reader.GetStringOrDefault(5),
                    PermitSignature = reader.GetByteArrayOrDefault(6),
                    FireWatch = reader.GetStringOrDefault(7),
                    FireWatchSignature = reader.GetByteArrayOrDefault(8),
                    TimeKeeper = reader.GetStringOrDefault(9),
                    TimeKeeperSignature = reader.GetByteArrayOrDefault(10)
                };
                // Rows are added in the order the reader yields them.
                records.Add(record);
            }
            return records;

        }

        /// <summary>
        /// REPLACE INTO makes SQLite delete any existing row with the same primary key
        /// (case-insensitive under NOCASE) and insert this one. For example, two calls with the
        /// same Id leave a single row holding the second call's values. Each call is its own
        /// statement, with no explicit transaction.
        /// </summary>
        public async Task InsertOrUpdateAsync(ConfinedSpaceRecord record)
        {
            await using (var command = _connection.CreateCommand())
            {
                command.CommandText =
                    @"REPLACE INTO ConfinedSpaceRecord (Id, ConfinedSpaceId, ChateauUserId, StartTime, EndTime, PermitNumber, PermitSignature, FireWatch, FireWatchSignature, TimeKeeper, TimeKeeperSignature) VALUES (@Id, @ConfinedSpaceId, @ChateauUserId, @StartTime, @EndTime, @PermitNumber, @PermitSignature, @FireWatch, @FireWatchSignature, @TimeKeeper, @TimeKeeperSignature);";

                // The ids and the two times are bound without a null fallback. The six text and
                // blob fields below fall back to DBNull.
                var id = command.CreateParameter();
                id.ParameterName = "@Id";
                id.Value = record.Id;
                command.Parameters.Add(id);
                var confinedSpaceId = command.CreateParameter();
                confinedSpaceId.ParameterName = "@ConfinedSpaceId";
                confinedSpaceId.Value = record.ConfinedSpaceId;
                command.Parameters.Add(confinedSpaceId);
                var chateauUserId = command.CreateParameter();
                chateauUserId.ParameterName = "@ChateauUserId";
                chateauUserId.Value = record.ChateauUserId;
                command.Parameters.Add(chateauUserId);
                var startTime = command.CreateParameter();
                startTime.ParameterName = "@StartTime";
                startTime.Value = record.StartTime;
                command.Parameters.Add(startTime);
                var endTime = command.CreateParameter();
                endTime.ParameterName = "@EndTime";
                endTime.Value = record.EndTime;
                command.Parameters.Add(endTime);
                var permitNumber = command.CreateParameter();
                permitNumber.ParameterName = "@PermitNumber";
                permitNumber.Value = record.PermitNumber ?? (object)DBNull.Value;
                command.Parameters.Add(permitNumber);
                var permitSignature = command.CreateParameter();
                permitSignature.ParameterName = "@PermitSignature";
                // Signature byte arrays are bound as is and land in the blob columns. A null array
                // becomes SQL NULL, which GetByteArrayOrDefault reads back.
                permitSignature.Value = record.PermitSignature ?? (object)DBNull.Value;
                command.Parameters.Add(permitSignature);
                var fireWatch = command.CreateParameter();
                fireWatch.ParameterName = "@FireWatch";
                fireWatch.Value = record.FireWatch ?? (object)DBNull.Value;
                command.Parameters.Add(fireWatch);
                var fireWatchSignature = command.CreateParameter();
                fireWatchSignature.ParameterName = "@FireWatchSignature";
                fireWatchSignature.Value = record.FireWatchSignature ?? (object)DBNull.Value;
                command.Parameters.Add(fireWatchSignature);
                var timeKeeper = command.CreateParameter();
                timeKeeper.ParameterName = "@TimeKeeper";
                timeKeeper.Value = record.TimeKeeper ?? (object)DBNull.Value;
                command.Parameters.Add(timeKeeper);
                var timeKeeperSignature = command.CreateParameter();
                timeKeeperSignature.ParameterName = "@TimeKeeperSignature";
                timeKeeperSignature.Value = record.TimeKeeperSignature ?? (object)DBNull.Value;
                command.Parameters.Add(timeKeeperSignature);

                await command.ExecuteNonQueryAsync();
            }
        }
        /// <summary>
        /// Looks up a single ConfinedSpace by its primary key, so at most one row can match. It
        /// returns null when nothing matches rather than throwing.
        /// </summary>
        public async Task<ConfinedSpace> GetAsync(Guid confinedSpaceId)
        {
            await using (var command = _connection.CreateCommand())
            {
                command.CommandText = "select * from ConfinedSpace where Id = @id;";
                var id = command.CreateParameter();
                id.ParameterName = "@id";
                id.Value = confinedSpaceId;
                command.Parameters.Add(id);
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    // A false result from the first ReadAsync means no row matched the Id, so the
                    // method returns null.
                    if (!await reader.ReadAsync())
                    {
                        return null;
                    }

                    // Read by column position in the order of ConfinedSpaceDdl. SysCode, Code,
                    // Desc, Notice and CustomerIdNumber get the OrDefault reader, matching the
                    // string fields that InsertAllAsync maps to DBNull.
                    return new ConfinedSpace
                    {
                        Id = reader.GetGuid(0),
                        SysCode = reader.GetStringOrDefault(1),
                        Code = reader.GetStringOrDefault(2),
                        Desc = reader.GetStringOrDefault(3),
                        Rank = reader.GetInt32(4),
                        IsDeleted = reader.GetBoolean(5),
                        IsDeletable = reader.GetBoolean(6),
                        IsReadOnly = reader.GetBoolean(7),
                        LocationUnitId = reader.GetGuid(8),
                        CustomerIdNumber = reader.GetStringOrDefault(9),
                        FireWatchRequired = reader.GetBoolean(10),
                        FireWatchSignatureRequired = reader.GetBoolean(11),
                        Notice = reader.GetStringOrDefault(12),
                        PermitNumberRequired = reader.GetBoolean(13),
                        PermitSignatureRequired = reader.GetBoolean(14),
                        TimeKeeperRequired = reader.GetBoolean(15),
                        TimeKeeperSignatureRequired = reader.GetBoolean(16)
                    };
                }
            }
        }
    }
}
