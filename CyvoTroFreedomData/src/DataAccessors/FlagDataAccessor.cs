/*
 * Stores flags and their child records in a local SQLite database and reads them back as Flag
 * objects. Eight tables are created: one Flag table, six typed property tables that share one
 * column layout and differ only in the Value column, and a TagSequence table. Child rows point at
 * their flag through FlagId. The batch inserts and the full-flag upsert each run in a transaction
 * that commits only after every row has been written. Reads map columns by ordinal, so the column
 * order in each DDL string must match the order the readers use, and GetAsync and GetAllAsync
 * rebuild a flag together with its properties and non-deleted tag sequences.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models.Flag;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Data access for flags over the shared MobileDatabaseConnection. Methods fall into three
    /// groups: schema creation; writes, which are batch INSERT, single-row REPLACE, or a full
    /// replace of one flag with its children; and reads that map rows to Flag, TagSequence and
    /// AbstractFlagProperty&lt;T&gt; subclasses. GetNextFlagNumber, SaveFlagState,
    /// InsertOrUpdate(TagSequence) and GetFlagState are synchronous. They run directly on the
    /// connection without calling OpenAsync or starting a transaction.
    /// </summary>
    public class FlagDataAccessor : ICreateTables
    {
        /// <summary>
        /// Every command in the class is created from this wrapper. The transactional methods also
        /// take the underlying connection from its Connection property to begin their transaction,
        /// so commands and transaction share one connection.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Column order here is the ordinal layout that ReadFlagRow expects after select *, with Id
        /// at 0 through IsNew at 21. Because the statement uses IF NOT EXISTS, an existing Flag
        /// table keeps its old layout. Adding or reordering a column therefore needs a matching
        /// change in ReadFlagRow, in both write statements, and in databases already created.
        /// COLLATE NOCASE makes comparisons on the id columns ignore letter case, and IsDeleted and
        /// IsNew are kept as 0 or 1 in integer columns.
        /// </summary>
        private const string FlagDdl = @"CREATE TABLE IF NOT EXISTS 'Flag' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlaggerId' varchar(36) COLLATE NOCASE ,
'DateCreated' datetime ,
'TotalValves' integer ,
'Obscure' integer ,
'Overhead' integer ,
'Latitude' float ,
'Longitude' float ,
'GpsAccuracy' float ,
'Altitude' float ,
'AssignedTechId' varchar(36) COLLATE NOCASE ,
'GridState' varchar ,
'CarryState' varchar ,
'Comment' varchar ,
'SysCode' varchar ,
'Code' varchar ,
'Description' varchar ,
'Rank' integer ,
'Type' varchar ,
'ParentId' varchar(36) COLLATE NOCASE ,
'IsDeleted' integer ,
'IsNew' integer );";

        /// <summary>
        /// The six property tables share this shape, and only the declared type of Value changes.
        /// The order Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart,
        /// HistoricalEnd, IsNew is what PropertyFromDataReader reads by ordinal 0 to 6 after select
        /// *. HistoricalEnd is NULL for a property written with no end value.
        /// </summary>
        private const string FlagBooleanPropertyDdl = @"CREATE TABLE IF NOT EXISTS 'FlagBooleanProperty' (
'Value' integer ,
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlagId' varchar(36) COLLATE NOCASE ,
'ComponentPropertyDefinitionId' varchar(36) COLLATE NOCASE ,
'HistoricalStart' datetime ,
'HistoricalEnd' datetime ,
'IsNew' integer );";

        private const string FlagDateTimePropertyDdl = @"CREATE TABLE IF NOT EXISTS 'FlagDateTimeProperty' (
'Value' datetime ,
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlagId' varchar(36) COLLATE NOCASE ,
'ComponentPropertyDefinitionId' varchar(36) COLLATE NOCASE ,
'HistoricalStart' datetime ,
'HistoricalEnd' datetime ,
'IsNew' integer );";

        /// <summary>
        /// Value is declared float, so SQLite gives the column REAL affinity even though the model
        /// holds a decimal. The reads convert it back with GetDecimal.
        /// </summary>
        private const string FlagDecimalPropertyDdl = @"CREATE TABLE IF NOT EXISTS 'FlagDecimalProperty' (
'Value' float ,
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlagId' varchar(36) COLLATE NOCASE ,
'ComponentPropertyDefinitionId' varchar(36) COLLATE NOCASE ,
'HistoricalStart' datetime ,
'HistoricalEnd' datetime ,
'IsNew' integer );";

        private const string FlagIntegerPropertyDdl = @"CREATE TABLE IF NOT EXISTS 'FlagIntegerProperty' (
'Value' integer ,
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlagId' varchar(36) COLLATE NOCASE ,
'ComponentPropertyDefinitionId' varchar(36) COLLATE NOCASE ,
'HistoricalStart' datetime ,
'HistoricalEnd' datetime ,
'IsNew' integer );";

        /// <summary>
        /// Lookup values are Guids, so Value gets the same NOCASE collation as the id columns.
        /// </summary>
        private const string FlagLookupPropertyDdl = @"CREATE TABLE IF NOT EXISTS 'FlagLookupProperty' (
'Value' varchar(36) COLLATE NOCASE ,
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlagId' varchar(36) COLLATE NOCASE ,
'ComponentPropertyDefinitionId' varchar(36) COLLATE NOCASE ,
'HistoricalStart' datetime ,
'HistoricalEnd' datetime ,
'IsNew' integer );";

        private const string FlagStringPropertyDdl = @"CREATE TABLE IF NOT EXISTS 'FlagStringProperty' (
'Value' varchar ,
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlagId' varchar(36) COLLATE NOCASE ,
'ComponentPropertyDefinitionId' varchar(36) COLLATE NOCASE ,
'HistoricalStart' datetime ,
'HistoricalEnd' datetime ,
'IsNew' integer );";

        /// <summary>
        /// Layout read by ordinals 0 to 7 in GetAllAsync, GetAsync and TagSequenceFromDataReader.
        /// Every TagSequence read in the class filters on IsDeleted = 0, so rows marked deleted
        /// stay in the table but are never returned.
        /// </summary>
        private const string TagSequenceDdl = @"CREATE TABLE IF NOT EXISTS 'TagSequence' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FlagId' varchar(36) COLLATE NOCASE ,
'TaggerId' varchar(36) COLLATE NOCASE ,
'DateCreated' datetime ,
'FirstTag' varchar ,
'LastTag' varchar ,
'TotalTags' integer ,
'IsDeleted' integer );";

        /// <summary>
        /// The constructor is internal, so only code in the same assembly can create the accessor.
        /// It keeps the connection it is given and neither opens nor disposes it.
        /// </summary>
        internal FlagDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Runs each DDL statement as its own command with no transaction, Flag first and
        /// TagSequence last. Every statement is CREATE TABLE IF NOT EXISTS, so calling this again
        /// on an existing database changes nothing. If one statement fails, the tables created
        /// before it remain. The schema declares no foreign keys, so SQLite does not enforce the
        /// order.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            // await using disposes each command when the method ends, not right after its
            // statement runs.
            await using var flagCommand = _connection.CreateCommand();
            flagCommand.CommandText = FlagDdl;
            await flagCommand.ExecuteNonQueryAsync();

            await using var booleanPropertyCommand = _connection.CreateCommand();
            booleanPropertyCommand.CommandText = FlagBooleanPropertyDdl;
            await booleanPropertyCommand.ExecuteNonQueryAsync();

            await using var dateTimePropertyCommand = _connection.CreateCommand();
            dateTimePropertyCommand.CommandText = FlagDateTimePropertyDdl;
            await dateTimePropertyCommand.ExecuteNonQueryAsync();

            await using var decimalPropertyCommand = _connection.CreateCommand();
            decimalPropertyCommand.CommandText = FlagDecimalPropertyDdl;
            await decimalPropertyCommand.ExecuteNonQueryAsync();

            await using var integerPropertyCommand = _connection.CreateCommand();
            integerPropertyCommand.CommandText = FlagIntegerPropertyDdl;
            await integerPropertyCommand.ExecuteNonQueryAsync();

            await using var lookupPropertyCommand = _connection.CreateCommand();
            lookupPropertyCommand.CommandText = FlagLookupPropertyDdl;
            await lookupPropertyCommand.ExecuteNonQueryAsync();

            await using var stringPropertyCommand = _connection.CreateCommand();
            stringPropertyCommand.CommandText = FlagStringPropertyDdl;
            await stringPropertyCommand.ExecuteNonQueryAsync();

            await using var tagSequenceCommand = _connection.CreateCommand();
            tagSequenceCommand.CommandText = TagSequenceDdl;
            await tagSequenceCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Bulk-inserts Flag rows only; the child property and tag sequence collections on each
        /// flag are not written here. All rows go into one transaction. A duplicate Id breaks the
        /// primary key and ExecuteNonQueryAsync throws, so Commit is never reached and disposing
        /// the transaction rolls back every row already inserted in this call. An empty collection
        /// commits an empty transaction.
        /// </summary>
        public async Task InsertAllAsync(ICollection<Flag> flags)
        {
            // The connection is opened first because BeginTransaction needs an open connection.
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();

            command.CommandText =
                @"INSERT INTO Flag (Id, FlaggerId, DateCreated, TotalValves, Obscure, Overhead, Latitude, Longitude, GpsAccuracy, Altitude, AssignedTechId, GridState, CarryState, Comment, SysCode, Code, Description, Rank, Type, ParentId, IsDeleted, IsNew) VALUES (@Id, @FlaggerId, @DateCreated, @TotalValves, @Obscure, @Overhead, @Latitude, @Longitude, @GpsAccuracy, @Altitude, @AssignedTechId, @GridState, @CarryState, @Comment, @SysCode, @Code, @Description, @Rank, @Type, @ParentId, @IsDeleted, @IsNew);";
            // Microsoft.Data.Sqlite requires a command to carry the connection's pending
            // transaction, and executing it without this assignment throws.
            command.Transaction = transaction;

            // Parameters are created once and their Value is reassigned for each flag below, so
            // one command serves the whole batch. Each name must match an @ placeholder in
            // CommandText.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            
            var flaggerId = command.CreateParameter();
            flaggerId.ParameterName = "@FlaggerId";
            command.Parameters.Add(flaggerId);

            var dateCreated = command.CreateParameter();
            dateCreated.ParameterName = "@DateCreated";
            command.Parameters.Add(dateCreated);

            var totalValves = command.CreateParameter();
            totalValves.ParameterName = "@TotalValves";
            command.Parameters.Add(totalValves);

            var obscure = command.CreateParameter();
            obscure.ParameterName = "@Obscure";
            command.Parameters.Add(obscure);

            var overhead = command.CreateParameter();
            overhead.ParameterName = "@Overhead";
            command.Parameters.Add(overhead);

            var latitude = command.CreateParameter();
            latitude.ParameterName = "@Latitude";
            command.Parameters.Add(latitude);

            var longitude = command.CreateParameter();
            longitude.ParameterName = "@Longitude";
            command.Parameters.Add(longitude);

            var gpsAccuracy = command.CreateParameter();
            gpsAccuracy.ParameterName = "@GpsAccuracy";
            command.Parameters.Add(gpsAccuracy);

            var altitude = command.CreateParameter();
            altitude.ParameterName = "@Altitude";
            command.Parameters.Add(altitude);

            var assignedTechId = command.CreateParameter();
            assignedTechId.ParameterName = "@AssignedTechId";
            command.Parameters.Add(assignedTechId);

            var gridState = command.CreateParameter();
            gridState.ParameterName = "@GridState";
            command.Parameters.Add(gridState);

            var carryState = command.CreateParameter();
            carryState.ParameterName = "@CarryState";
            command.Parameters.Add(carryState);

            var comment = command.CreateParameter();
            comment.ParameterName = "@Comment";
            command.Parameters.Add(comment);

            var sysCode = command.CreateParameter();
            sysCode.ParameterName = "@SysCode";
            command.Parameters.Add(sysCode);

            var code = command.CreateParameter();
            code.ParameterName = "@Code";
            command.Parameters.Add(code);

            var description = command.CreateParameter();
            description.ParameterName = "@Description";
            command.Parameters.Add(description);

            var rank = command.CreateParameter();
            rank.ParameterName = "@Rank";
            command.Parameters.Add(rank);

            var type = command.CreateParameter();
            type.ParameterName = "@Type";
            command.Parameters.Add(type);

            var parentId = command.CreateParameter();
            parentId.ParameterName = "@ParentId";
            command.Parameters.Add(parentId);

            var isDeleted = command.CreateParameter();
            isDeleted.ParameterName = "@IsDeleted";
            command.Parameters.Add(isDeleted);

            var isNew = command.CreateParameter();
            isNew.ParameterName = "@IsNew";
            command.Parameters.Add(isNew);

            foreach (var flag in flags)
            {
                id.Value = flag.Id;
                flaggerId.Value = flag.FlaggerId.AsDbNull(true);
                dateCreated.Value = flag.DateCreated.AsDbNull(true);
                totalValves.Value = flag.TotalValves;
                obscure.Value = flag.Obscure;
                overhead.Value = flag.Overhead;
                // The cast boxes the decimal? first, so AsDbNull receives an object. A decimal?
                // with no value boxes to a null reference.
                latitude.Value = ((object)flag.Latitude).AsDbNull();
                longitude.Value = ((object)flag.Longitude).AsDbNull();
                gpsAccuracy.Value = ((object)flag.GpsAccuracy).AsDbNull();
                altitude.Value = ((object)flag.Altitude).AsDbNull();
                assignedTechId.Value = flag.AssignedTechId.AsDbNull(true);
                gridState.Value = flag.GridState.AsDbNull();
                carryState.Value = flag.CarryState.AsDbNull();
                comment.Value = flag.Comment.AsDbNull();
                // SysCode, Code and Description are bound without AsDbNull. ReadFlagRow reads
                // these three with GetString rather than GetStringOrDefault.
                sysCode.Value = flag.SysCode;
                code.Value = flag.Code;
                description.Value = flag.Description;
                rank.Value = flag.Rank;
                type.Value = flag.Type.AsDbNull();
                parentId.Value = flag.ParentId.AsDbNull(true);
                isDeleted.Value = flag.IsDeleted;
                isNew.Value = flag.IsNew;

                // Runs the same prepared text with the values just set. Each row is written inside
                // the open transaction.
                await command.ExecuteNonQueryAsync();
            }

            // Reached only when every row succeeded. Otherwise, disposing the transaction at the
            // end of the method rolls back the whole batch.
            transaction.Commit();
        }
        
        /// <summary>
        /// Public batch insert for tag sequences. It opens the connection, wraps the private
        /// overload in one transaction and commits, so either every sequence is stored or, if a row
        /// fails, none are.
        /// </summary>
        public async Task InsertAllAsync(IEnumerable<TagSequence> tagSequences)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await InsertAllAsync(transaction, tagSequences);
            // An exception from the insert skips this line, and disposal then rolls the
            // transaction back.
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Shared writer for tag sequences that joins the caller's transaction instead of starting
        /// its own. sqlCommand is the statement verb: INSERT from the public batch, REPLACE from
        /// InsertOrUpdateAsync(Flag). With REPLACE, a row whose Id already exists is deleted and
        /// written again instead of raising a primary key error. The verb is concatenated into the
        /// SQL text, so it must be a fixed SQL keyword, and FlagId is taken from each sequence.
        /// </summary>
        private async Task InsertAllAsync(SqliteTransaction transaction, IEnumerable<TagSequence> tagSequences, string sqlCommand = "INSERT")
        {
            await using var command = _connection.CreateCommand();

            command.CommandText =
                sqlCommand + " INTO TagSequence (Id, FlagId, TaggerId, DateCreated, FirstTag, LastTag, TotalTags, IsDeleted) VALUES (@Id, @FlagId, @TaggerId, @DateCreated, @FirstTag, @LastTag, @TotalTags, @IsDeleted);";
            // Needed because the caller's transaction is still open on the connection. The caller
            // commits it, not this method.
            command.Transaction = transaction;

            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            
            var flagId = command.CreateParameter();
            flagId.ParameterName = "@FlagId";
            command.Parameters.Add(flagId);

            var taggerId = command.CreateParameter();
            taggerId.ParameterName = "@TaggerId";
            command.Parameters.Add(taggerId);

            var dateCreated = command.CreateParameter();
            dateCreated.ParameterName = "@DateCreated";
            command.Parameters.Add(dateCreated);

            var firstTag = command.CreateParameter();
            firstTag.ParameterName = "@FirstTag";
            command.Parameters.Add(firstTag);

            var lastTag = command.CreateParameter();
            lastTag.ParameterName = "@LastTag";
            command.Parameters.Add(lastTag);

            var totalTags = command.CreateParameter();
            totalTags.ParameterName = "@TotalTags";
            command.Parameters.Add(totalTags);

            var isDeleted = command.CreateParameter();
            isDeleted.ParameterName = "@IsDeleted";
            command.Parameters.Add(isDeleted);

            // Each pass overwrites the eight parameter values and executes. An empty sequence runs
            // no statement, and nothing is committed here.
            foreach (var tagSequence in tagSequences)
            {
                id.Value = tagSequence.Id;
                flagId.Value = tagSequence.FlagId;
                taggerId.Value = tagSequence.TaggerId;
                dateCreated.Value = tagSequence.DateCreated;
                firstTag.Value = tagSequence.FirstTag;
                lastTag.Value = tagSequence.LastTag;
                totalTags.Value = tagSequence.TotalTags;
                isDeleted.Value = tagSequence.IsDeleted;

                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Each typed overload below follows the same pattern. It opens the connection, begins a
        /// transaction, inserts all given properties with INSERT through InsertFlagPropertiesAsync
        /// using the table name and Value type of that model, then commits. A property Id already
        /// in its table fails the insert and rolls back the whole call.
        /// </summary>
        public async Task InsertAllAsync(IEnumerable<FlagBooleanProperty> properties)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            // The second type argument is the Value type of AbstractFlagProperty<T>. The string
            // must name the table created by the matching DDL constant.
            await InsertFlagPropertiesAsync<FlagBooleanProperty, bool>(transaction, properties, "FlagBooleanProperty");
            await transaction.CommitAsync();
        }

        public async Task InsertAllAsync(IEnumerable<FlagDateTimeProperty> properties)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await InsertFlagPropertiesAsync<FlagDateTimeProperty, DateTime>(transaction, properties, "FlagDateTimeProperty");
            await transaction.CommitAsync();
        }

        public async Task InsertAllAsync(IEnumerable<FlagDecimalProperty> properties)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await InsertFlagPropertiesAsync<FlagDecimalProperty, decimal>(transaction, properties, "FlagDecimalProperty");
            await transaction.CommitAsync();
        }

        public async Task InsertAllAsync(IEnumerable<FlagIntegerProperty> properties)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await InsertFlagPropertiesAsync<FlagIntegerProperty, int>(transaction, properties, "FlagIntegerProperty");
            await transaction.CommitAsync();
        }

        public async Task InsertAllAsync(IEnumerable<FlagLookupProperty> properties)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            // Lookup properties carry a Guid Value, stored in the NOCASE Value column of
            // FlagLookupProperty.
            await InsertFlagPropertiesAsync<FlagLookupProperty, Guid>(transaction, properties, "FlagLookupProperty");
            await transaction.CommitAsync();
        }

        public async Task InsertAllAsync(IEnumerable<FlagStringProperty> properties)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await InsertFlagPropertiesAsync<FlagStringProperty, string>(transaction, properties, "FlagStringProperty");
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Writes any of the six property kinds with one statement shape, which works because the
        /// property tables share their column layout. table and sqlCommand are placed into the SQL
        /// text rather than bound, so both must be fixed strings, as every caller in the class
        /// passes. The constraint on AbstractFlagProperty&lt;TType&gt; gives access to Value, Id,
        /// FlagId and the other shared fields. The method uses the caller's transaction and does
        /// not commit.
        /// </summary>
        private async Task InsertFlagPropertiesAsync<TProperty, TType>(SqliteTransaction transaction, IEnumerable<TProperty> properties, string table, string sqlCommand = "INSERT")
            where TProperty : AbstractFlagProperty<TType>
        {
            await using var command = _connection.CreateCommand();

            command.CommandText =
                sqlCommand + $" INTO {table} (Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew) VALUES (@Value, @Id, @FlagId, @ComponentPropertyDefinitionId, @HistoricalStart, @HistoricalEnd, @IsNew);";
            // Joins the caller's transaction, because Microsoft.Data.Sqlite rejects a command
            // without it while that transaction is open.
            command.Transaction = transaction;

            var value = command.CreateParameter();
            value.ParameterName = "@Value";
            command.Parameters.Add(value);
            
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);

            var flagId = command.CreateParameter();
            flagId.ParameterName = "@FlagId";
            command.Parameters.Add(flagId);

            var componentPropertyDefinitionId = command.CreateParameter();
            componentPropertyDefinitionId.ParameterName = "@ComponentPropertyDefinitionId";
            command.Parameters.Add(componentPropertyDefinitionId);

            var historicalStart = command.CreateParameter();
            historicalStart.ParameterName = "@HistoricalStart";
            command.Parameters.Add(historicalStart);

            var historicalEnd = command.CreateParameter();
            historicalEnd.ParameterName = "@HistoricalEnd";
            command.Parameters.Add(historicalEnd);

            var isNew = command.CreateParameter();
            isNew.ParameterName = "@IsNew";
            command.Parameters.Add(isNew);

            foreach (var property in properties)
            {
                // Value is bound as the CLR value of its property type. A null Value is bound as
                // DBNull.Value.
                value.Value = (object?)property.Value ?? DBNull.Value;
                id.Value = property.Id;
                flagId.Value = property.FlagId;
                componentPropertyDefinitionId.Value = property.ComponentPropertyDefinitionId;
                historicalStart.Value = property.HistoricalStart;
                // HistoricalEnd is optional, and its null becomes DBNull.Value because ADO.NET
                // parameters represent SQL NULL that way. HistoricalStart is always bound
                // directly.
                historicalEnd.Value = property.HistoricalEnd ?? (object) DBNull.Value;
                isNew.Value = property.IsNew;

                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Loads every flag and attaches its children in memory. Flags are read first into a
        /// dictionary keyed by Id. Then each property table and the non-deleted tag sequences are
        /// read whole, and each row is added to the flag named by its FlagId. A child row whose
        /// FlagId has no Flag row makes the dictionary indexer throw KeyNotFoundException, which
        /// fails the whole call. Flags with IsDeleted set are still returned.
        /// </summary>
        public async Task<List<Flag>> GetAllAsync()
        {
            await using var flagCommand = _connection.CreateCommand();
            flagCommand.CommandText = "select * from Flag;";

            await using var flagReader = await flagCommand.ExecuteReaderAsync();
            // The flag reader is consumed fully here. The resulting dictionary is the lookup used
            // by every child loop that follows.
            var flags = await FlagFromDataReader(flagReader);

            await using var booleanPropertyCommand = _connection.CreateCommand();
            booleanPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagBooleanProperty";
            // These property reads name their columns explicitly, so they do not depend on the
            // table's physical column order.
            await using var booleanPropertyReader = await booleanPropertyCommand.ExecuteReaderAsync();
            while (await booleanPropertyReader.ReadAsync())
            {
                var property = new FlagBooleanProperty
                {
                    Value = booleanPropertyReader.GetBoolean(0),
                    Id = booleanPropertyReader.GetGuid(1),
                    FlagId = booleanPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = booleanPropertyReader.GetGuid(3),
                    HistoricalStart = booleanPropertyReader.GetDateTime(4),
                    HistoricalEnd = booleanPropertyReader.GetNullableDateTime(5),
                    IsNew = booleanPropertyReader.GetBoolean(6),
                };
                // A flag gets a new list for a kind only when its first row of that kind arrives.
                // A flag with no boolean properties therefore keeps whatever list the Flag object
                // was created with. GetAsync, by contrast, creates every list up front. The same
                // pattern repeats for each property kind and for tag sequences below.
                var flag = flags[property.FlagId];
                flag.BooleanProperties ??= new();
                flags[property.FlagId].BooleanProperties.Add(property);
            }

            await using var dateTimePropertyCommand = _connection.CreateCommand();
            dateTimePropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagDateTimeProperty";
            await using var dateTimePropertyReader = await dateTimePropertyCommand.ExecuteReaderAsync();
            while (await dateTimePropertyReader.ReadAsync())
            {
                var property = new FlagDateTimeProperty
                {
                    Value = dateTimePropertyReader.GetDateTime(0),
                    Id = dateTimePropertyReader.GetGuid(1),
                    FlagId = dateTimePropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = dateTimePropertyReader.GetGuid(3),
                    HistoricalStart = dateTimePropertyReader.GetDateTime(4),
                    HistoricalEnd = dateTimePropertyReader.GetNullableDateTime(5),
                    IsNew = dateTimePropertyReader.GetBoolean(6),
                };
                var flag = flags[property.FlagId];
                flag.DateTimeProperties ??= new();
                flags[property.FlagId].DateTimeProperties.Add(property);
            }

            await using var decimalPropertyCommand = _connection.CreateCommand();
            decimalPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagDecimalProperty";
            await using var decimalPropertyReader = await decimalPropertyCommand.ExecuteReaderAsync();
            while (await decimalPropertyReader.ReadAsync())
            {
                // Value comes back from the REAL column through GetDecimal.
                var property = new FlagDecimalProperty
                {
                    Value = decimalPropertyReader.GetDecimal(0),
                    Id = decimalPropertyReader.GetGuid(1),
                    FlagId = decimalPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = decimalPropertyReader.GetGuid(3),
                    HistoricalStart = decimalPropertyReader.GetDateTime(4),
                    HistoricalEnd = decimalPropertyReader.GetNullableDateTime(5),
                    IsNew = decimalPropertyReader.GetBoolean(6),
                };
                var flag = flags[property.FlagId];
                flag.DecimalProperties ??= new();
                flags[property.FlagId].DecimalProperties.Add(property);
            }

            await using var integerPropertyCommand = _connection.CreateCommand();
            integerPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagIntegerProperty";
            await using var integerPropertyReader = await integerPropertyCommand.ExecuteReaderAsync();
            while (await integerPropertyReader.ReadAsync())
            {
                var property = new FlagIntegerProperty
                {
                    Value = integerPropertyReader.GetInt32(0),
                    Id = integerPropertyReader.GetGuid(1),
                    FlagId = integerPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = integerPropertyReader.GetGuid(3),
                    HistoricalStart = integerPropertyReader.GetDateTime(4),
                    HistoricalEnd = integerPropertyReader.GetNullableDateTime(5),
                    IsNew = integerPropertyReader.GetBoolean(6),
                };
                var flag = flags[property.FlagId];
                flag.IntegerProperties ??= new();
                flags[property.FlagId].IntegerProperties.Add(property);
            }

            await using var lookupPropertyCommand = _connection.CreateCommand();
            lookupPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagLookupProperty";
            await using var lookupPropertyReader = await lookupPropertyCommand.ExecuteReaderAsync();
            while (await lookupPropertyReader.ReadAsync())
            {
                var property = new FlagLookupProperty
                {
                    Value = lookupPropertyReader.GetGuid(0),
                    Id = lookupPropertyReader.GetGuid(1),
                    FlagId = lookupPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = lookupPropertyReader.GetGuid(3),
                    HistoricalStart = lookupPropertyReader.GetDateTime(4),
                    HistoricalEnd = lookupPropertyReader.GetNullableDateTime(5),
                    IsNew = lookupPropertyReader.GetBoolean(6),
                };
                var flag = flags[property.FlagId];
                flag.LookupProperties ??= new();
                flags[property.FlagId].LookupProperties.Add(property);
            }

            await using var stringPropertyCommand = _connection.CreateCommand();
            stringPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagStringProperty";
            await using var stringPropertyReader = await stringPropertyCommand.ExecuteReaderAsync();
            while (await stringPropertyReader.ReadAsync())
            {
                var property = new FlagStringProperty
                {
                    Value = stringPropertyReader.GetStringOrDefault(0),
                    Id = stringPropertyReader.GetGuid(1),
                    FlagId = stringPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = stringPropertyReader.GetGuid(3),
                    HistoricalStart = stringPropertyReader.GetDateTime(4),
                    HistoricalEnd = stringPropertyReader.GetNullableDateTime(5),
                    IsNew = stringPropertyReader.GetBoolean(6),
                };
                var flag = flags[property.FlagId];
                flag.StringProperties ??= new();
                flags[property.FlagId].StringProperties.Add(property);
            }

            await using var tagSequenceCommand = _connection.CreateCommand();
            // Same IsDeleted filter as the other tag sequence reads. select * relies on the
            // TagSequenceDdl column order for the ordinals below.
            tagSequenceCommand.CommandText = "select * from TagSequence where IsDeleted = 0;";

            await using var tagSequenceReader = await tagSequenceCommand.ExecuteReaderAsync();
            while (await tagSequenceReader.ReadAsync())
            {
                var tagSequence = new TagSequence
                {
                    Id = tagSequenceReader.GetGuid(0),
                    FlagId = tagSequenceReader.GetGuid(1),
                    TaggerId = tagSequenceReader.GetGuid(2), 
                    DateCreated = tagSequenceReader.GetDateTime(3),
                    FirstTag = tagSequenceReader.GetStringOrDefault(4),
                    LastTag = tagSequenceReader.GetStringOrDefault(5),
                    TotalTags = tagSequenceReader.GetInt32(6),
                    IsDeleted = tagSequenceReader.GetBoolean(7),
                };

                var flag = flags[tagSequence.FlagId];
                flag.TagSequences ??= new();
                flags[tagSequence.FlagId].TagSequences.Add(tagSequence);
            }

            // Flags come out in the dictionary's enumeration order, since the query has no ORDER
            // BY.
            return flags.Values.ToList();
        }

        /// <summary>
        /// Builds the id-to-flag map that GetAllAsync attaches children to. Dictionary.Add would
        /// throw on a repeated Id, and the primary key on Flag.Id allows one row per Id. An empty
        /// table gives an empty dictionary.
        /// </summary>
        private static async Task<Dictionary<Guid, Flag>> FlagFromDataReader(DbDataReader reader)
        {
            var list = new Dictionary<Guid, Flag>();
            while (await reader.ReadAsync())
            {
                var flag = ReadFlagRow(reader);

                list.Add(flag.Id, flag);
            }

            return list;
        }

        /// <summary>
        /// Maps one Flag row by ordinal, so it fits only select * against the FlagDdl column order,
        /// with Id at 0 and IsNew at 21. Columns the insert passes through AsDbNull use the
        /// nullable or OrDefault readers. SysCode, Code, Description, TotalValves, Obscure,
        /// Overhead and Rank are bound without AsDbNull and use the plain readers. The four
        /// coordinate columns are read as nullable decimals from their float columns, and IsDeleted
        /// and IsNew are read as booleans from 0 or 1.
        /// </summary>
        private static Flag ReadFlagRow(DbDataReader reader)
        {
            var flag = new Flag
            {
                Id = reader.GetGuid(0),
                FlaggerId = reader.GetNullableGuid(1),
                DateCreated = reader.GetNullableDateTime(2),
                TotalValves = reader.GetInt32(3),
                Obscure = reader.GetInt32(4),
                Overhead = reader.GetInt32(5),
                Latitude = reader.GetNullableDecimal(6),
                Longitude = reader.GetNullableDecimal(7),
                GpsAccuracy = reader.GetNullableDecimal(8),
                Altitude = reader.GetNullableDecimal(9),
                AssignedTechId = reader.GetNullableGuid(10),
                GridState = reader.GetStringOrDefault(11),
                CarryState = reader.GetStringOrDefault(12),
                Comment = reader.GetStringOrDefault(13),
                SysCode = reader.GetString(14),
                Code = reader.GetString(15),
                Description = reader.GetString(16),
                Rank = reader.GetInt32(17),
                Type = reader.GetStringOrDefault(18),
                ParentId = reader.GetNullableGuid(19),
                IsDeleted = reader.GetBoolean(20),
                IsNew = reader.GetBoolean(21),
            };
            return flag;
        }

        /// <summary>
        /// Returns every non-deleted tag sequence across all flags as a flat list, not grouped by
        /// flag.
        /// </summary>
        public async Task<List<TagSequence>> GetAllTagSequencesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from TagSequence where IsDeleted = 0;";

            await using var reader = await command.ExecuteReaderAsync();
            return await TagSequenceFromDataReader(reader);
        }

        /// <summary>
        /// FirstTag and LastTag may be NULL and are then read as null.
        /// </summary>
        private static async Task<List<TagSequence>> TagSequenceFromDataReader(DbDataReader reader)
        {
            // An empty result gives an empty list, and the ordinals follow TagSequenceDdl.
            var list = new List<TagSequence>();
            while (await reader.ReadAsync())
            {
                var tagSequence = new TagSequence
                {
                    Id = reader.GetGuid(0),
                    FlagId = reader.GetGuid(1),
                    TaggerId = reader.GetGuid(2),
                    DateCreated = reader.GetDateTime(3),
                    FirstTag = reader.GetStringOrDefault(4),
                    LastTag = reader.GetStringOrDefault(5),
                    TotalTags = reader.GetInt32(6),
                    IsDeleted = reader.GetBoolean(7),
                };
                list.Add(tagSequence);
            }

            return list;
        }

        /// <summary>
        /// The six GetAll...PropertiesAsync methods differ only in table name and in the adapter
        /// that reads column 0 as the model's Value type. select * works because each property DDL
        /// puts Value first, followed by the shared columns in the order PropertyFromDataReader
        /// reads. These lists are not attached to flags and are not filtered by IsNew or
        /// HistoricalEnd.
        /// </summary>
        public async Task<List<FlagBooleanProperty>> GetAllBooleanPropertiesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from FlagBooleanProperty;";

            await using var reader = await command.ExecuteReaderAsync();
            return await PropertyFromDataReader<FlagBooleanProperty, bool>(reader,
                (dataReader, i) => dataReader.GetBoolean(i));
        }

        public async Task<List<FlagDateTimeProperty>> GetAllDateTimePropertiesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from FlagDateTimeProperty;";

            await using var reader = await command.ExecuteReaderAsync();
            return await PropertyFromDataReader<FlagDateTimeProperty, DateTime>(reader,
                (dataReader, i) => dataReader.GetDateTime(i));
        }

        public async Task<List<FlagDecimalProperty>> GetAllDecimalPropertiesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from FlagDecimalProperty;";

            await using var reader = await command.ExecuteReaderAsync();
            return await PropertyFromDataReader<FlagDecimalProperty, decimal>(reader,
                (dataReader, i) => dataReader.GetDecimal(i));
        }

        public async Task<List<FlagIntegerProperty>> GetAllIntegerPropertiesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from FlagIntegerProperty;";

            await using var reader = await command.ExecuteReaderAsync();
            return await PropertyFromDataReader<FlagIntegerProperty, int>(reader,
                (dataReader, i) => dataReader.GetInt32(i));
        }

        public async Task<List<FlagLookupProperty>> GetAllLookupPropertiesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from FlagLookupProperty;";

            await using var reader = await command.ExecuteReaderAsync();
            return await PropertyFromDataReader<FlagLookupProperty, Guid>(reader,
                (dataReader, i) => dataReader.GetGuid(i));
        }

        public async Task<List<FlagStringProperty>> GetAllStringPropertiesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from FlagStringProperty;";

            await using var reader = await command.ExecuteReaderAsync();
            // The string adapter is the only one that uses GetStringOrDefault instead of a plain
            // typed getter.
            return await PropertyFromDataReader<FlagStringProperty, string>(reader,
                (dataReader, i) => dataReader.GetStringOrDefault(i));
        }

        /// <summary>
        /// Generic row mapper for the property tables. The new() constraint lets it construct the
        /// concrete property type. adapter supplies the only type-specific step, reading ordinal 0,
        /// while columns 1 to 6 are read the same way for every kind. HistoricalEnd is the one
        /// shared column read as nullable, matching the DBNull written for a missing end.
        /// </summary>
        private static async Task<List<TProperty>> PropertyFromDataReader<TProperty, TType>(DbDataReader reader,
            Func<DbDataReader, int, TType> adapter)
            where TProperty : AbstractFlagProperty<TType>, new()
        {
            var list = new List<TProperty>();
            while (await reader.ReadAsync())
            {
                var property = new TProperty
                {
                    Value = adapter(reader, 0),
                    Id = reader.GetGuid(1),
                    FlagId = reader.GetGuid(2),
                    ComponentPropertyDefinitionId = reader.GetGuid(3),
                    HistoricalStart = reader.GetDateTime(4),
                    HistoricalEnd = reader.GetNullableDateTime(5),
                    IsNew = reader.GetBoolean(6),
                };
                list.Add(property);
            }

            return list;
        }

        /// <summary>
        /// Computes the next numeric flag code from the SysCode values. It reads every SysCode,
        /// keeps the largest one that parses as an int, and returns that plus one. For example,
        /// SysCodes "7", "12" and "A3" return "13", with "A3" skipped because TryParse fails. An
        /// empty table, or one with no numeric SysCode, returns "1". Nothing is reserved in the
        /// table, so the same number is returned until a row carrying it is written.
        /// </summary>
        public string GetNextFlagNumber()
        {
            using var flagCommand = _connection.CreateCommand();
            flagCommand.CommandText = "SELECT SysCode FROM Flag;";

            using var flagReader = flagCommand.ExecuteReader();
            var fieldValue = 0;

            while (flagReader.Read())
            {
                var flagValue = flagReader.GetString(0);
                // TryParse accepts surrounding whitespace and a leading sign, so " 15" counts as
                // 15. Zero and negative codes never exceed the starting value of 0, and numbers
                // too large for int fail TryParse and are ignored.
                if (int.TryParse(flagValue, out int value) && value > fieldValue)
                    fieldValue = value;
            }

            var nextFlag = fieldValue + 1;

            return nextFlag.ToString();
        }

        public async Task<Flag?> GetAsync(Guid flagId)
        {
            await using var flagCommand = _connection.CreateCommand();
            flagCommand.CommandText = "select * from Flag where Id = @id;";
            // Each child command below binds flagId again, because every command has its own
            // parameter collection.
            flagCommand.AddParameter("@id", flagId);

            await using var flagReader = await flagCommand.ExecuteReaderAsync();

            // No row means no such flag, and the child tables are not queried in that case.
            if (!await flagReader.ReadAsync())
                return null;
            
            // Only the first row is mapped; the primary key on Id allows at most one match.
            var flag = ReadFlagRow(flagReader);

            // Created up front even though tag sequences are read last, so the list exists when
            // the flag has none.
            flag.TagSequences ??= new();

            await using var booleanPropertyCommand = _connection.CreateCommand();
            booleanPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagBooleanProperty WHERE FlagId = @id;";
            booleanPropertyCommand.AddParameter("@id", flagId);

            await using var booleanPropertyReader = await booleanPropertyCommand.ExecuteReaderAsync();
            flag.BooleanProperties ??= new();
            while (await booleanPropertyReader.ReadAsync())
            {
                var property = new FlagBooleanProperty
                {
                    Value = booleanPropertyReader.GetBoolean(0),
                    Id = booleanPropertyReader.GetGuid(1),
                    FlagId = booleanPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = booleanPropertyReader.GetGuid(3),
                    HistoricalStart = booleanPropertyReader.GetDateTime(4),
                    HistoricalEnd = booleanPropertyReader.GetNullableDateTime(5),
                    IsNew = booleanPropertyReader.GetBoolean(6),
                };
                flag.BooleanProperties.Add(property);
            }

            await using var dateTimePropertyCommand = _connection.CreateCommand();
            dateTimePropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagDateTimeProperty WHERE FlagId = @id;";
            dateTimePropertyCommand.AddParameter("@id", flagId);

            await using var dateTimePropertyReader = await dateTimePropertyCommand.ExecuteReaderAsync();
            flag.DateTimeProperties ??= new();
            while (await dateTimePropertyReader.ReadAsync())
            {
                var property = new FlagDateTimeProperty
                {
                    Value = dateTimePropertyReader.GetDateTime(0),
                    Id = dateTimePropertyReader.GetGuid(1),
                    FlagId = dateTimePropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = dateTimePropertyReader.GetGuid(3),
                    HistoricalStart = dateTimePropertyReader.GetDateTime(4),
                    HistoricalEnd = dateTimePropertyReader.GetNullableDateTime(5),
                    IsNew = dateTimePropertyReader.GetBoolean(6),
                };
                flag.DateTimeProperties.Add(property);
            }

            await using var decimalPropertyCommand = _connection.CreateCommand();
            decimalPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagDecimalProperty WHERE FlagId = @id;";
            decimalPropertyCommand.AddParameter("@id", flagId);

            await using var decimalPropertyReader = await decimalPropertyCommand.ExecuteReaderAsync();
            flag.DecimalProperties ??= new();
            while (await decimalPropertyReader.ReadAsync())
            {
                var property = new FlagDecimalProperty
                {
                    Value = decimalPropertyReader.GetDecimal(0),
                    Id = decimalPropertyReader.GetGuid(1),
                    FlagId = decimalPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = decimalPropertyReader.GetGuid(3),
                    HistoricalStart = decimalPropertyReader.GetDateTime(4),
                    HistoricalEnd = decimalPropertyReader.GetNullableDateTime(5),
                    IsNew = decimalPropertyReader.GetBoolean(6),
                };
                flag.DecimalProperties.Add(property);
            }

            await using var integerPropertyCommand = _connection.CreateCommand();
            integerPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagIntegerProperty WHERE FlagId = @id;";
            integerPropertyCommand.AddParameter("@id", flagId);

            await using var integerPropertyReader = await integerPropertyCommand.ExecuteReaderAsync();
            flag.IntegerProperties ??= new();
            while (await integerPropertyReader.ReadAsync())
            {
                var property = new FlagIntegerProperty
                {
                    Value = integerPropertyReader.GetInt32(0),
                    Id = integerPropertyReader.GetGuid(1),
                    FlagId = integerPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = integerPropertyReader.GetGuid(3),
                    HistoricalStart = integerPropertyReader.GetDateTime(4),
                    HistoricalEnd = integerPropertyReader.GetNullableDateTime(5),
                    IsNew = integerPropertyReader.GetBoolean(6),
                };
                flag.IntegerProperties.Add(property);
            }

            await using var lookupPropertyCommand = _connection.CreateCommand();
            lookupPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagLookupProperty WHERE FlagId = @id;";
            lookupPropertyCommand.AddParameter("@id", flagId);

            await using var lookupPropertyReader = await lookupPropertyCommand.ExecuteReaderAsync();
            flag.LookupProperties ??= new();
            while (await lookupPropertyReader.ReadAsync())
            {
                var property = new FlagLookupProperty
                {
                    Value = lookupPropertyReader.GetGuid(0),
                    Id = lookupPropertyReader.GetGuid(1),
                    FlagId = lookupPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = lookupPropertyReader.GetGuid(3),
                    HistoricalStart = lookupPropertyReader.GetDateTime(4),
                    HistoricalEnd = lookupPropertyReader.GetNullableDateTime(5),
                    IsNew = lookupPropertyReader.GetBoolean(6),
                };
                flag.LookupProperties.Add(property);
            }

            await using var stringPropertyCommand = _connection.CreateCommand();
            stringPropertyCommand.CommandText =
                "select Value, Id, FlagId, ComponentPropertyDefinitionId, HistoricalStart, HistoricalEnd, IsNew from FlagStringProperty WHERE FlagId = @id;";
            stringPropertyCommand.AddParameter("@id", flagId);

            await using var stringPropertyReader = await stringPropertyCommand.ExecuteReaderAsync();
            flag.StringProperties ??= new();
            while (await stringPropertyReader.ReadAsync())
            {
                var property = new FlagStringProperty
                {
                    Value = stringPropertyReader.GetStringOrDefault(0),
                    Id = stringPropertyReader.GetGuid(1),
                    FlagId = stringPropertyReader.GetGuid(2),
                    ComponentPropertyDefinitionId = stringPropertyReader.GetGuid(3),
                    HistoricalStart = stringPropertyReader.GetDateTime(4),
                    HistoricalEnd = stringPropertyReader.GetNullableDateTime(5),
                    IsNew = stringPropertyReader.GetBoolean(6),
                };
                flag.StringProperties.Add(property);
            }

            await using var tagSequenceCommand = _connection.CreateCommand();
            // Deleted tag sequences are left out here, as in the other tag sequence reads.
            tagSequenceCommand.CommandText = "select * from TagSequence WHERE FlagId = @id and IsDeleted = 0;";
            tagSequenceCommand.AddParameter("@id", flagId);

            await using var tagSequenceReader = await tagSequenceCommand.ExecuteReaderAsync();
            while (await tagSequenceReader.ReadAsync())
            {
                var tagSequence = new TagSequence
                {
                    Id = tagSequenceReader.GetGuid(0),
                    FlagId = tagSequenceReader.GetGuid(1),
                    TaggerId = tagSequenceReader.GetGuid(2),
                    DateCreated = tagSequenceReader.GetDateTime(3),
                    FirstTag = tagSequenceReader.GetStringOrDefault(4),
                    LastTag = tagSequenceReader.GetStringOrDefault(5),
                    TotalTags = tagSequenceReader.GetInt32(6),
                    IsDeleted = tagSequenceReader.GetBoolean(7),
                };

                flag.TagSequences.Add(tagSequence);
            }

            return flag;
        }

        /// <summary>
        /// Updates only GridState and CarryState of one flag, synchronously and outside any
        /// transaction. All other columns and the child tables are untouched. If no flag has this
        /// Id, the UPDATE matches no row and nothing changes. The affected-row count is not
        /// checked, so no error is raised.
        /// </summary>
        public void SaveFlagState(Guid flagId, string? gridState, string? carryState)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"UPDATE Flag SET GridState = @gridState, CarryState = @carryState WHERE Id = @id;";
            command.AddParameter("@id", flagId);
            command.AddParameter("@gridState", gridState);
            command.AddParameter("@carryState", carryState);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Upserts one tag sequence by itself, with no transaction. REPLACE deletes any existing
        /// row with the same Id and inserts the new values, so every column is overwritten,
        /// including IsDeleted. Writing a sequence with IsDeleted set keeps the row but hides it
        /// from every TagSequence read in the class.
        /// </summary>
        public async Task InsertOrUpdateAsync(TagSequence tagSequence)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"REPLACE INTO TagSequence (Id, FlagId, TaggerId, DateCreated, FirstTag, LastTag, TotalTags, IsDeleted) VALUES (@Id, @FlagId, @TaggerId, @DateCreated, @FirstTag, @LastTag, @TotalTags, @IsDeleted);";
            command.AddParameter("@Id", tagSequence.Id);
            command.AddParameter("@FlagId", tagSequence.FlagId);
            command.AddParameter("@TaggerId", tagSequence.TaggerId);
            command.AddParameter("@DateCreated", tagSequence.DateCreated);
            command.AddParameter("@FirstTag", tagSequence.FirstTag);
            command.AddParameter("@LastTag", tagSequence.LastTag);
            command.AddParameter("@TotalTags", tagSequence.TotalTags);
            command.AddParameter("@IsDeleted", tagSequence.IsDeleted);

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Saves a flag and replaces all of its children in one transaction. It REPLACEs the Flag
        /// row, deletes every TagSequence and property row whose FlagId equals flag.Id, then writes
        /// the flag's current collections back. Any child row not in the flag's collections is gone
        /// after the call, and a null or empty collection leaves that table with no rows for this
        /// flag. If any step throws, CommitAsync is not reached and disposing the transaction
        /// undoes the whole save.
        /// </summary>
        public async Task InsertOrUpdateAsync(Flag flag)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();

            await using var command = _connection.CreateCommand();
            command.CommandText =
                "REPLACE INTO Flag (" +
                "Id, FlaggerId, DateCreated, TotalValves, Obscure, Overhead, Latitude, Longitude, GpsAccuracy, " +
                "Altitude, AssignedTechId, GridState, CarryState, Comment, SysCode, Code, Description, Rank, Type, " +
                "ParentId, IsDeleted, IsNew) " +
                "VALUES (@Id, @FlaggerId, @DateCreated, @TotalValves, @Obscure, @Overhead, @Latitude, @Longitude, @GpsAccuracy, " +
                "@Altitude, @AssignedTechId, @GridState, @CarryState, @Comment, @SysCode, @Code, @Description, @Rank, @Type, " +
                "@ParentId, @IsDeleted, @IsNew);";
            command.Transaction = transaction;
            command.AddParameter("@Id", flag.Id);
            command.AddParameter("@FlaggerId", flag.FlaggerId);
            command.AddParameter("@DateCreated", flag.DateCreated);
            command.AddParameter("@TotalValves", flag.TotalValves);
            command.AddParameter("@Obscure", flag.Obscure);
            command.AddParameter("@Overhead", flag.Overhead);
            command.AddParameter("@Latitude", flag.Latitude);
            command.AddParameter("@Longitude", flag.Longitude);
            command.AddParameter("@GpsAccuracy", flag.GpsAccuracy);
            command.AddParameter("@Altitude", flag.Altitude);
            command.AddParameter("@AssignedTechId", flag.AssignedTechId);
            command.AddParameter("@GridState", flag.GridState);
            command.AddParameter("@CarryState", flag.CarryState);
            command.AddParameter("@Comment", flag.Comment);
            command.AddParameter("@SysCode", flag.SysCode);
            command.AddParameter("@Code", flag.Code);
            command.AddParameter("@Description", flag.Description);
            command.AddParameter("@Rank", flag.Rank);
            command.AddParameter("@Type", flag.Type);
            command.AddParameter("@ParentId", flag.ParentId);
            command.AddParameter("@IsDeleted", flag.IsDeleted);
            command.AddParameter("@IsNew", flag.IsNew);

            // REPLACE removes an existing row with this Id before inserting. Every column is
            // listed, so the whole Flag row is rewritten from the object, not merged with the old
            // one.
            await command.ExecuteNonQueryAsync();

            // The delete runs after the Flag write and before the child inserts. In the other
            // order, the children just written would be removed again.
            await using var deleteCommand = _connection.CreateCommand();
            // Seven DELETE statements in one command text share the single @Id parameter and run
            // in sequence inside the transaction.
            deleteCommand.CommandText =
                "DELETE FROM TagSequence WHERE FlagId = @Id;                                            DELETE FROM FlagBooleanProperty WHERE FlagId = @Id;                                            DELETE FROM FlagDateTimeProperty WHERE FlagId = @Id;                                            DELETE FROM FlagDecimalProperty WHERE FlagId = @Id;                                            DELETE FROM FlagIntegerProperty WHERE FlagId = @Id;                                            DELETE FROM FlagLookupProperty WHERE FlagId = @Id;                                            DELETE FROM FlagStringProperty WHERE FlagId = @Id;";
            deleteCommand.Transaction = transaction;
            deleteCommand.AddParameter("@Id", flag.Id);

            await deleteCommand.ExecuteNonQueryAsync();

            // Children are written with REPLACE rather than INSERT, so a child whose Id still
            // exists under another FlagId is overwritten instead of failing the transaction. Each
            // child row keeps its own FlagId, which is not compared with flag.Id.
            if (flag.TagSequences is not null && flag.TagSequences.Any())
            {
                await InsertAllAsync(transaction, flag.TagSequences, "REPLACE");
            }

            if (flag.BooleanProperties is not null && flag.BooleanProperties.Any())
            {
                await InsertFlagPropertiesAsync<FlagBooleanProperty, bool>(transaction, flag.BooleanProperties, "FlagBooleanProperty", "REPLACE");
            }

            if (flag.DateTimeProperties is not null && flag.DateTimeProperties.Any())
            {
                await InsertFlagPropertiesAsync<FlagDateTimeProperty, DateTime>(transaction, flag.DateTimeProperties, "FlagDateTimeProperty", "REPLACE");
            }

            if (flag.DecimalProperties is not null && flag.DecimalProperties.Any())
            {
                await InsertFlagPropertiesAsync<FlagDecimalProperty, decimal>(transaction, flag.DecimalProperties, "FlagDecimalProperty", "REPLACE");
            }

            if (flag.IntegerProperties is not null && flag.IntegerProperties.Any())
            {
                await InsertFlagPropertiesAsync<FlagIntegerProperty, int>(transaction, flag.IntegerProperties, "FlagIntegerProperty", "REPLACE");
            }

            if (flag.LookupProperties is not null && flag.LookupProperties.Any())
            {
                await InsertFlagPropertiesAsync<FlagLookupProperty, Guid>(transaction, flag.LookupProperties, "FlagLookupProperty", "REPLACE");
            }

            if (flag.StringProperties is not null && flag.StringProperties.Any())
            {
                await InsertFlagPropertiesAsync<FlagStringProperty, string>(transaction, flag.StringProperties, "FlagStringProperty", "REPLACE");
            }

            // Commits the Flag row, the deletes and the reinserted children together.
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Synchronous twin of InsertOrUpdateAsync(TagSequence), with the same REPLACE statement
        /// and parameters. A change to the TagSequence columns needs the same edit in both.
        /// </summary>
        public void InsertOrUpdate(TagSequence tagSequence)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"REPLACE INTO TagSequence (Id, FlagId, TaggerId, DateCreated, FirstTag, LastTag, TotalTags, IsDeleted) VALUES (@Id, @FlagId, @TaggerId, @DateCreated, @FirstTag, @LastTag, @TotalTags, @IsDeleted);";
            command.AddParameter("@Id", tagSequence.Id);
            command.AddParameter("@FlagId", tagSequence.FlagId);
            command.AddParameter("@TaggerId", tagSequence.TaggerId);
            command.AddParameter("@DateCreated", tagSequence.DateCreated);
            command.AddParameter("@FirstTag", tagSequence.FirstTag);
            command.AddParameter("@LastTag", tagSequence.LastTag);
            command.AddParameter("@TotalTags", tagSequence.TotalTags);
            command.AddParameter("@IsDeleted", tagSequence.IsDeleted);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads GridState and CarryState for one flag, synchronously. When no row has this Id,
        /// reader.Read() is false and default is returned, which for this tuple is (null, null).
        /// </summary>
        public (string? gridState, string? carryState) GetFlagState(Guid flagId)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT GridState, CarryState FROM Flag WHERE Id = @id;";
            command.AddParameter("@id", flagId);
            using var reader = command.ExecuteReader();
            return reader.Read() ? (reader.GetStringOrDefault(0), reader.GetStringOrDefault(1)) : default;
        }
    }
}
