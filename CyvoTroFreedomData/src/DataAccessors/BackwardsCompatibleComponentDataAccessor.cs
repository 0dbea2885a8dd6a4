/*
 * Stores components in SQLite as one ComponentProperty row per property, with suggestions and
 * inspection-related tables keyed by component id, and turns those rows back into Component
 * objects. Full reads go through Get, which runs a caller's property query, groups its rows by
 * component Id, then reruns the same query as a subquery to load whys, AVO and M21 inspections,
 * attempts and suggestions. DoGetHeaders builds lighter ComponentHeader rows from lookup items,
 * tour mappings and the large HeaderQuery, in that order. Bulk writes stream rows through one
 * reused command inside a transaction that rolls back and rethrows on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Core;
using Microsoft.Data.Sqlite;
using Cyvotro.Common.Extensions.Object;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Holds nothing but the connection and constant SQL text, so no result is cached. Each call
    /// goes back to the database and sees whatever the tables hold at that moment.
    /// </summary>
    public class BackwardsCompatibleComponentDataAccessor
        : IComponentDataAccessor, ICreateTables
    {
        /// <summary>
        /// Every command in this class is created from this connection. The transactional writers
        /// open it and begin their transaction on its underlying Connection, and the row-writing
        /// helpers attach that transaction to each command they run.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Each property of a component is its own row. Id is the component id and repeats across
        /// that component's rows, while PropertyId is the unique key.
        /// </summary>
        private const string ComponentPropertyDdl = @"CREATE TABLE IF NOT EXISTS 'ComponentProperty' (
'PropertyId' varchar(36) primary key not null COLLATE NOCASE ,
'Id' varchar ,
'Name' varchar ,
'Type' varchar ,
'Value' varchar ,
'OriginalValue' varchar);";

        /// <summary>
        /// Keeps only suggestions that are the latest by SuggestedDate for their component and
        /// property name. When several rows share that maximum date for one name, all of them
        /// match. It ends in "where 1 = 1" so that search criteria can be appended as " and ..."
        /// clauses.
        /// </summary>
        private const string LastSuggestionSql = @"select ps.ComponentId from ComponentPropertySuggestion ps
inner join (
	select ComponentId, Name, max(SuggestedDate) as [SuggestedDate] from ComponentPropertySuggestion
	group by ComponentId, [Name]
	order by SuggestedDate asc
) ss on ps.ComponentId = ss.ComponentId and ps.Name = ss.Name and ps.SuggestedDate = ss.SuggestedDate where 1 = 1";

        /// <summary>
        /// Removes every row tied to the component across all related tables in one multi-statement
        /// command. A table added later that references ComponentId needs its own line here, or its
        /// rows stay behind after the component is gone.
        /// </summary>
        private const string DeleteComponentSql = @"delete from ComponentProperty where Id = @componentId;
delete from Attempt where ComponentId = @componentId;
delete from ComponentPropertySuggestion where ComponentId = @componentId;
delete from InspectionWhy where ComponentId = @componentId;
delete from ComponentInspection where ComponentId = @componentId;
delete from AVOInspection where ComponentId = @componentId;
delete from AttemptHistory where ComponentId = @componentId;
delete from ComponentTourMap where ComponentId = @componentId;
delete from InspectionHistory where ComponentId = @componentId;";

        /// <summary>
        /// One row per component that has both a 'Tag' and a 'LocationUnit' property. The inner
        /// join on 'LocationUnit' drops any component without one, so those never get a header.
        /// Each other property is a left join and comes back null when absent. The status columns
        /// are 0/1 integers, and the two Last*Passed columns are the strings 'True'/'False' or
        /// null. DoGetHeaders reads all of them by ordinal, so the column order here must match the
        /// reader there. Callers append further " and ..." filters after the final where clause, so
        /// the query must keep ending in a where clause with no semicolon.
        /// </summary>
        private const string HeaderQuery = @"select
    tag.[Id],
    tag.[Value] as [Tag],
    inew.[Value] as [IsNew],
    lu.[Value] as [LUnit],
    dtm.[Value] as [DTM],
    cvs.[Value] as [CVS],
    nde.[Value] as [NDE],
    strm.[Value] as [Stream],
    ld.[Value] as [LocationDescription],
    rtsq.[Value] as [RouteSequence],
    case when ed.Id is null and sug.SuggestionId is null then 0 else 1 end as [IsEdited],
    case when r.ComponentId is null then 1 when r.Remaining = 0 then 1 else 0 end as [IsMonitored],
    case when m21Repaired.Id is not null or avoRepaired.Id is not null then 1 else 0 end as [IsRepaired],
    case 
        when (ci.Id is not null and ci.IsLeak = 1) 
            or (avo.Id is not null and avo.Pass = 0 and (ci.Id is null or avo.Timestamp > ci.UtcDateTime)) 
        then 1
        else 0
    end as [IsLeaking],
    case when ci.Id is null then null when ci.IsLeak = 1 then 'False' else 'True' end as [LastM21Passed],
    case when avo.Id is null then null when avo.Pass = 1 then 'True' else 'False' end as [LastAvoPassed]
from ComponentProperty tag
    inner join ComponentProperty lu on tag.[Id] = lu.[Id] and lu.[Name] = 'LocationUnit'
    left join ComponentProperty inew  on tag.[Id] = inew.[Id] and inew.[Name] = 'IsNew'
    left join ComponentProperty dtm  on tag.[Id] = dtm.[Id] and dtm.[Name] = 'DTM'
    left join ComponentProperty cvs  on tag.[Id] = cvs.[Id] and cvs.[Name] = 'ClosedVentSystem'
    left join ComponentProperty nde  on tag.[Id] = nde.[Id] and nde.[Name] = 'NoDetectableEmissions'
    left join ComponentProperty strm  on tag.[Id] = strm.[Id] and strm.[Name] = 'Stream'
    left join ComponentProperty ld  on tag.[Id] = ld.[Id] and ld.[Name] = 'LocationDescription'
    left join ComponentProperty rtsq  on tag.[Id] = rtsq.[Id] and rtsq.[Name] = 'RouteSequence'
    
    left join (
        select distinct Id from ComponentProperty 
        where [Value] != [OriginalValue]
            and Name != 'Latitude'
            and Name != 'Longitude'
            and Name != 'Altitude'
    ) ed on tag.Id = ed.Id
    
    left join ComponentPropertySuggestion sug on sug.SuggestionId = (
            select sug2.SuggestionId
            from ComponentPropertySuggestion sug2
            where sug2.ComponentId = tag.Id
            limit 1
        )
        
    left join (
        select iw.ComponentId, count(iw.WhyId) as [Remaining]
        from InspectionWhy iw
            left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and avo.TypeId = iw.InspectionTypeId
            left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
        where avo.Id is null and m21.Id is null
        group by iw.ComponentId
    ) r on tag.Id = r.ComponentId
    
    left join ComponentInspection m21Repaired on m21Repaired.Id = (
        select ri.Id
        from ComponentInspection ri
            inner join Attempt att on att.ComponentId = ri.ComponentId
                and att.DatePerformed > ri.UtcDateTime
            inner join ComponentInspection rci on rci.ComponentId = ri.ComponentId
                and rci.UtcDateTime > ri.UtcDateTime
                and rci.IsLeak = 0
            left join AvoInspection af on af.ComponentId = ri.ComponentId
                and af.Pass = 0
                and af.Timestamp > rci.UtcDateTime
        where ri.ComponentId = tag.Id 
            and ri.IsLeak = 1
            and af.Id is null
        order by ri.UtcDateTime Desc
        limit 1
    )
    
    left join AvoInspection avoRepaired on avoRepaired.Id = (
        select ri.Id
        from AvoInspection ri
            inner join Attempt att on att.ComponentId = ri.ComponentId
                and att.DatePerformed > ri.Timestamp
            left join AvoInspection rci on rci.ComponentId = ri.ComponentId
                and rci.Timestamp > ri.Timestamp
                and rci.Pass = 1
            left join ComponentInspection mrci on mrci.ComponentId = ri.ComponentId
                and mrci.UtcDateTime > ri.Timestamp
                and mrci.IsLeak = 0
            left join ComponentInspection lmrci on lmrci.ComponentId = ri.ComponentId
                and (
                    (rci.Id is not null and lmrci.UtcDateTime > rci.Timestamp)
                    or (mrci.Id is not null and lmrci.UtcDateTime > mrci.UtcDateTime)
                )
                and lmrci.IsLeak = 1
        where ri.ComponentId = tag.Id 
            and ri.Pass = 0
            and (rci.Id is not null or mrci.Id is not null)
            and lmrci.Id is null
        order by ri.Timestamp Desc
        limit 1
    )
    
    left join ComponentInspection ci on ci.Id = (
            select ci2.Id
            from ComponentInspection ci2
            where ci2.ComponentId = tag.Id
            order by ci2.UtcDateTime desc
            limit 1
        )
        
    left join AvoInspection avo on avo.Id = (
            select avo2.Id
            from AvoInspection avo2
            where avo2.ComponentId = tag.Id
            order by avo2.Timestamp Desc
            limit 1
        )
where tag.[Name] = 'Tag'";

        /// <summary>
        /// Internal, so instances are made inside this assembly. The connection is only stored
        /// here; nothing is opened, queried or created until a method runs.
        /// </summary>
        internal BackwardsCompatibleComponentDataAccessor(
            MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Creates only the property and suggestion tables. IF NOT EXISTS makes repeated calls
        /// harmless.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            // Each DDL statement gets its own command, which is disposed before the next one is
            // created. The two tables have no foreign keys between them, so either could be
            // created first.
            await using (var propertyCommand = _connection.CreateCommand())
            {
                propertyCommand.CommandText = ComponentPropertyDdl;
                await propertyCommand.ExecuteNonQueryAsync();
            }

            await using (var suggestionCommand = _connection.CreateCommand())
            {
                // SuggestionId is the primary key with NOCASE collation, so ids that differ only
                // in letter case collide, and a REPLACE treats them as the same row. Every other
                // id column here also ignores case, while Name, Type, LookupType and
                // SuggestedValue compare exactly. The column order here is the order that
                // SuggestionsFromDataReader and Get read by ordinal from select *.
                suggestionCommand.CommandText = @"CREATE TABLE IF NOT EXISTS 'ComponentPropertySuggestion' (
'ComponentId' varchar(36) COLLATE NOCASE ,
'SuggestionId' varchar(36) primary key not null COLLATE NOCASE ,
'Name' varchar ,
'Type' varchar ,
'LookupType' varchar ,
'SuggestedValue' varchar ,
'SuggesterId' varchar(36) COLLATE NOCASE ,
'SuggestedDate' datetime ,
'Rejected' integer ,
'ApproverId' varchar(36) COLLATE NOCASE ,
'ApprovedDate' datetime ,
'ChangeReasonId' varchar(36) COLLATE NOCASE ,
'IsNew' integer ,
'SuggestionEnteredById' varchar(36) COLLATE NOCASE ,
'ApprovalEnteredById' varchar(36) COLLATE NOCASE );";
                await suggestionCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Rewrites every property value and suggested value whose text equals the old id, whatever
        /// the property name. Both ids are written in Guid.ToString() form, so stored values in
        /// another text form are not matched.
        /// </summary>
        public async Task ReplacePropertyValueIdAsync(Guid oldId, Guid newId)
        {
            await using (var command = _connection.CreateCommand())
            {
                // Both statements travel in one command, with no transaction assigned here. Each
                // runs over its whole table, because neither filters by property name or
                // component.
                command.CommandText = "update ComponentProperty set Value = @newId where Value = @oldId;" +
                                      "update ComponentPropertySuggestion set SuggestedValue = @newId where SuggestedValue = @oldId;";
                // Guid.ToString() gives the lowercase hyphenated form, and Value uses SQLite's
                // default case-sensitive comparison. Example: a stored value that holds the same
                // Guid as oldId in uppercase letters does not match and keeps its old text, while
                // the lowercase form is rewritten to newId's text.
                command.Parameters.Add(new SqliteParameter("@oldId", oldId.ToString()));
                command.Parameters.Add(new SqliteParameter("@newId", newId.ToString()));
                // Runs once for both tables; the count of changed rows that ExecuteNonQueryAsync
                // returns is not used.
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// A component counts as new when it has an 'IsNew' property row at all, whatever that
        /// row's value.
        /// </summary>
        public async Task<List<Guid>> GetNewIdsAsync()
        {
            await using (var command = _connection.CreateCommand())
            {
                // The inner join on the IsNew row keeps only components that have one, and the Tag
                // filter also requires a Tag row. DISTINCT stops a component with repeated Tag or
                // IsNew rows from appearing more than once. There is no ORDER BY, so the ids come
                // back in whatever order SQLite produces.
                command.CommandText = @"select distinct tag.Id
from ComponentProperty tag
inner join ComponentProperty isNew on tag.[Id] = isNew.[Id] and isNew.[Name] = 'IsNew'
where tag.[Name] = 'Tag'";
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    var componentIds = new List<Guid>();
                    while (await reader.ReadAsync())
                    {
                        // GetGuid(0) reads the single selected Id column of each row. A table with
                        // no matching rows gives an empty list, not null.
                        componentIds.Add(reader.GetGuid(0));
                    }

                    return componentIds;
                }
            }
        }

        /// <summary>
        /// Selects components that are new, have any property differing from its original value, or
        /// have at least one suggestion. Unlike IsEdited in the header query, this check does not
        /// skip Latitude, Longitude and Altitude. A comparison with a null value is never true in
        /// SQL, so a null on either side does not count as an edit.
        /// </summary>
        public async Task<List<Guid>> GetNewAndModifiedIdsAsync()
        {
            await using (var command = _connection.CreateCommand())
            {
                // 'is not' is SQLite's null-aware comparison, so here a null Value against a
                // non-null OriginalValue, or the reverse, does count as an edit, and only two
                // nulls count as equal. Example: Value null and OriginalValue '5' select the
                // component here, while HeaderQuery's != gives null for that pair and does not
                // mark it edited. The suggestion join with limit 1 only tests whether any
                // suggestion exists for the component.
                command.CommandText = @"select distinct tag.[Id]
from ComponentProperty tag
	left join ComponentProperty isNew  on tag.[Id] = isNew.[Id] and isNew.[Name] = 'IsNew'
	left join (
		select distinct Id from ComponentProperty 
		where [Value] is not [OriginalValue]
	) ed on tag.Id = ed.Id
	left join ComponentPropertySuggestion sug on sug.SuggestionId = (
		select sug2.SuggestionId
		from ComponentPropertySuggestion sug2
		where sug2.ComponentId = tag.Id
		limit 1
	)
where tag.[Name] = 'Tag' 
	and (isNew.Id is not null 
	    or ed.Id is not null 
        or sug.SuggestionId is not null)";
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    var componentIds = new List<Guid>();
                    while (await reader.ReadAsync())
                    {
                        componentIds.Add(reader.GetGuid(0));
                    }

                    return componentIds;
                }
            }
        }

        /// <summary>
        /// Matches only components whose 'FixtagDone' value is exactly 'True'. The comparison is
        /// case-sensitive.
        /// </summary>
        public async Task<List<Component>> GetFixFagDoneAsync()
        {
            // The self-join on the FixtagDone row returns every property row of each matching
            // component, not just that one row, so Get rebuilds whole components. Example: a
            // component with ten properties whose FixtagDone value is 'true' in lowercase is left
            // out, while with 'True' all ten rows come back.
            return await Get<Component>(
                "select p.* from ComponentProperty p inner join ComponentProperty ftd on p.Id = ftd.Id " +
                "where ftd.Name = 'FixtagDone' and ftd.Value = 'True'");
        }

        /// <summary>
        /// All groups are flattened into one batch of property rows and written as plain INSERTs.
        /// Any failure rolls the whole batch back and rethrows.
        /// </summary>
        public async Task InsertByPropertyGroupingAsync(IEnumerable<IGrouping<Guid, ComponentProperty>> group, string sqlCommand = "INSERT")
        {
            // The connection has to be open before BeginTransaction can be called on its
            // underlying Connection.
            await _connection.OpenAsync();
            await using (var transaction = _connection.Connection.BeginTransaction())
            {
                try
                {
                    // SelectMany is lazy, so the groups are walked only when InsertPropertiesAsync
                    // loops over the rows, inside the transaction.
                    var properties = group.SelectMany(g => g);
                    // Plain INSERT: a PropertyId already in the table raises a constraint error,
                    // which the catch below turns into a rollback of every row written so far in
                    // this call.
                    await InsertPropertiesAsync(properties, transaction, "INSERT");
                    await transaction.CommitAsync();
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Properties and all suggestion lists of every component are written in one transaction. A
        /// duplicate PropertyId or SuggestionId aborts the lot, the batch is rolled back, and the
        /// error is rethrown.
        /// </summary>
        public async Task InsertAllAsync<TComponent>(ICollection<TComponent> components) where TComponent : IComponent
        {
            await _connection.OpenAsync();
            await using (var transaction = _connection.Connection.BeginTransaction())
            {
                try
                {
                    // Properties come from each component's dictionary values, and suggestions
                    // from a dictionary of per-name lists, so the double SelectMany yields every
                    // suggestion of every component once. Both sequences are lazy and are only
                    // enumerated inside the helpers.
                    var properties = components.SelectMany(c => c.ComponentProperties.Values);
                    var suggestions =
                        components.SelectMany(c => c.Suggestions.Values.SelectMany(i => i));
                    // Properties go in before suggestions. An error in either stops the method
                    // before CommitAsync, so nothing from this call remains in either table.
                    await InsertPropertiesAsync(properties, transaction, "INSERT");
                    await InsertSuggestionsAsync(suggestions, transaction, "INSERT");
                    await transaction.CommitAsync();
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// One command is prepared and reused for every row, with only the parameter values
        /// reassigned. Every row runs inside the caller's transaction. sqlCommand is the SQL verb
        /// put in front of INTO: "INSERT" fails on an existing PropertyId, while "REPLACE"
        /// overwrites it.
        /// </summary>
        private async Task InsertPropertiesAsync(
            IEnumerable<ComponentProperty> properties, SqliteTransaction transaction, string sqlCommand)
        {
            // One command per call, disposed after the last row. With an empty sequence the
            // command is built but never executed, and the caller still commits an empty
            // transaction.
            await using (var command = _connection.CreateCommand())
            {
                // The verb is spliced into the text rather than bound, because SQL keywords cannot
                // be parameters; within this class it is only ever "INSERT" or "REPLACE". The
                // column list is named, so the insert does not depend on the table's column order.
                command.CommandText = $"{sqlCommand} INTO ComponentProperty (PropertyId, Id, Name, Type, Value, OriginalValue) VALUES (@PropertyId, @Id, @Name, @Type, @Value, @OriginalValue);";
                // Microsoft.Data.Sqlite requires a command that runs on a connection with a
                // pending transaction to carry that transaction, and throws otherwise.
                command.Transaction = transaction;
                var propertyId = command.AddParameter("@PropertyId");
                var id = command.AddParameter("@Id");
                var name = command.AddParameter("@Name");
                var type = command.AddParameter("@Type");
                var value = command.AddParameter("@Value");
                var originalValue = command.AddParameter("@OriginalValue");
                foreach (var componentProperty in properties)
                {
                    propertyId.Value = componentProperty.PropertyId;
                    id.Value = componentProperty.Id;
                    name.Value = componentProperty.Name;
                    type.Value = componentProperty.Type;
                    // A null Value or OriginalValue is written through AsDbNull, so the provider
                    // gets a database value rather than a CLR null.
                    value.Value = componentProperty.Value.AsDbNull();
                    originalValue.Value = componentProperty.OriginalValue.AsDbNull();
                    // Each row is its own ExecuteNonQueryAsync on the same command, so only the
                    // bound values change between rows. A failing row throws out of the loop, and
                    // rows already written stay only as long as the caller's transaction is not
                    // rolled back.
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Writes the whole list in one transaction, so either all suggestions are stored or none.
        /// </summary>
        public async Task InsertOrUpdateAllSuggestionsAsync(List<ComponentPropertySuggestion> suggestions)
        {
            // Opened first, as in the other transactional writers, so BeginTransaction has an open
            // connection to work on.
            await _connection.OpenAsync();
            await using (var transaction = _connection.Connection.BeginTransaction())
            {
                try
                {
                    // REPLACE, so a suggestion whose SuggestionId already exists overwrites that
                    // row. An empty list writes nothing and commits an empty transaction.
                    await InsertSuggestionsAsync(suggestions, transaction, "REPLACE");
                    await transaction.CommitAsync();
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes the fifteen suggestion columns of each item through one command in the caller's
        /// transaction. With "INSERT" a repeated SuggestionId throws; with "REPLACE" a later item
        /// in the sequence overwrites an earlier one with the same id, so the last duplicate wins.
        /// </summary>
        private async Task InsertSuggestionsAsync(
            IEnumerable<ComponentPropertySuggestion> suggestions, SqliteTransaction transaction, string sqlCommand)
        {
            await using (var command = _connection.CreateCommand())
            {
                // Columns are named explicitly, in the same order as the CREATE TABLE statement,
                // though only the readers that use select * depend on that order.
                command.CommandText = $"{sqlCommand} INTO ComponentPropertySuggestion (ComponentId, SuggestionId, Name, Type, LookupType, SuggestedValue, SuggesterId, SuggestedDate, Rejected, ApproverId, ApprovedDate, ChangeReasonId, IsNew, SuggestionEnteredById, ApprovalEnteredById) VALUES (@ComponentId, @SuggestionId, @Name, @Type, @LookupType, @SuggestedValue, @SuggesterId, @SuggestedDate, @Rejected, @ApproverId, @ApprovedDate, @ChangeReasonId, @IsNew, @SuggestionEnteredById, @ApprovalEnteredById);";
                command.Transaction = transaction;
                var componentId = command.AddParameter("@ComponentId");
                var suggestionId = command.AddParameter("@SuggestionId");
                var name = command.AddParameter("@Name");
                var type = command.AddParameter("@Type");
                var lookupType = command.AddParameter("@LookupType");
                var suggestedValue = command.AddParameter("@SuggestedValue");
                var suggesterId = command.AddParameter("@SuggesterId");
                var suggestedDate = command.AddParameter("@SuggestedDate");
                var rejected = command.AddParameter("@Rejected");
                var approverId = command.AddParameter("@ApproverId");
                var approvedDate = command.AddParameter("@ApprovedDate");
                var changeReasonId = command.AddParameter("@ChangeReasonId");
                var isNew = command.AddParameter("@IsNew");
                var suggestionEnteredById = command.AddParameter("@SuggestionEnteredById");
                var approvalEnteredById = command.AddParameter("@ApprovalEnteredById");
                foreach (var s in suggestions)
                {
                    componentId.Value = s.ComponentId;
                    suggestionId.Value = s.SuggestionId;
                    name.Value = s.Name;
                    type.Value = s.Type;
                    // Six fields go through AsDbNull, three of them with the true argument, while
                    // the rest are assigned directly. The parameter values follow the column list
                    // one for one.
                    lookupType.Value = s.LookupType.AsDbNull();
                    suggestedValue.Value = s.SuggestedValue.AsDbNull();
                    suggesterId.Value = s.SuggesterId;
                    suggestedDate.Value = s.SuggestedDate;
                    rejected.Value = s.Rejected.AsDbNull();
                    approverId.Value = s.ApproverId.AsDbNull(true);
                    approvedDate.Value = s.ApprovedDate.AsDbNull(true);
                    changeReasonId.Value = s.ChangeReasonId;
                    isNew.Value = s.IsNew;
                    suggestionEnteredById.Value = s.SuggestionEnteredById;
                    approvalEnteredById.Value = s.ApprovalEnteredById.AsDbNull(true);
                    await command.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Maps each image document id to its component. Values that are empty or not Guids are
        /// skipped. When two components share a document id, the one read last wins.
        /// </summary>
        public async Task<Dictionary<Guid, Guid>> GetDocumentComponentMapAsync()
        {
            await using (var command = _connection.CreateCommand())
            {
                // No Tag or LocationUnit filter applies, so any component with an ImageDocumentId
                // row contributes, including components that the header query would leave out.
                command.CommandText = "select p.Id, p.Value from ComponentProperty p where p.[Name] = 'ImageDocumentId';";
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    var map = new Dictionary<Guid, Guid>();
                    while (await reader.ReadAsync())
                    {
                        var documentString = reader.GetStringOrDefault(1);
                        if (!string.IsNullOrEmpty(documentString) && Guid.TryParse(documentString, out var guid))
                        {
                            // Example: component A and then component B both hold document D; the
                            // map ends with D pointing to B, because indexer assignment overwrites
                            // where Add would throw. The query has no ORDER BY, so which component
                            // is read last is not fixed.
                            map[guid] = reader.GetGuid(0);
                        }
                    }

                    // A table with no ImageDocumentId rows gives an empty map, not null.
                    return map;
                }
            }
        }

        public async Task<List<ComponentPropertySuggestion>> GetAllSuggestionsAsync()
        {
            await using (var command = _connection.CreateCommand())
            {
                // select * hands SuggestionsFromDataReader the columns in table order, which it
                // reads by ordinal 0 to 14.
                command.CommandText = "select * from ComponentPropertySuggestion;";
                await using (var reader = await command.ExecuteReaderAsync()) 
                {
                    return await SuggestionsFromDataReader(reader);
                }
            }
        }

        public async Task<List<IComponent>> GetNewAsync()
        {
            // A component counts as new when any IsNew row exists, whatever its value. Unlike
            // GetNewIdsAsync, no Tag row is required here.
            return await Get<IComponent>(
                "select p.* from ComponentProperty p inner join ComponentProperty n on p.Id = n.Id where n.Name = 'IsNew'");
        }

        public async Task<List<IComponent>> GetAllAsync()
        {
            // Every property row in the table. Get then reruns this same text as a subquery for
            // each of its five related tables, so all related rows of every component are loaded
            // too.
            return await Get<IComponent>("select p.* from ComponentProperty p");
        }

        public async Task<List<Component>> GetByTagAsync(string tag)
        {
            // The tag must match the stored Value exactly, letter case included. A tag used in
            // several location units returns one component for each unit.
            return await Get<Component>(
                "select p.* from ComponentProperty p inner join ComponentProperty n on p.Id = n.Id where n.Name = 'Tag' and n.Value = @tag",
                new List<(string, object)> { ("@tag", tag) });
        }

        /// <summary>
        /// REPLACE removes any row with this SuggestionId, the primary key, and inserts this one.
        /// It runs outside any transaction.
        /// </summary>
        public async Task InsertOrUpdateSuggestionAsync(ComponentPropertySuggestion suggestion)
        {
            // Each value goes to AddParameter as is, not through AsDbNull as in
            // InsertSuggestionsAsync. No transaction is assigned, so the write stands on its own.
            await using (var command = _connection.CreateCommand())
            {
                command.CommandText = "REPLACE INTO ComponentPropertySuggestion (ComponentId, SuggestionId, Name, Type, LookupType, SuggestedValue, SuggesterId, SuggestedDate, Rejected, ApproverId, ApprovedDate, ChangeReasonId, IsNew, SuggestionEnteredById, ApprovalEnteredById) VALUES (@ComponentId, @SuggestionId, @Name, @Type, @LookupType, @SuggestedValue, @SuggesterId, @SuggestedDate, @Rejected, @ApproverId, @ApprovedDate, @ChangeReasonId, @IsNew, @SuggestionEnteredById, @ApprovalEnteredById);";
                command.AddParameter("@ComponentId", suggestion.ComponentId);
                command.AddParameter("@SuggestionId", suggestion.SuggestionId);
                command.AddParameter("@Name", suggestion.Name);
                command.AddParameter("@Type", suggestion.Type);
                command.AddParameter("@LookupType", suggestion.LookupType);
                command.AddParameter("@SuggestedValue", suggestion.SuggestedValue);
                command.AddParameter("@SuggesterId", suggestion.SuggesterId);
                command.AddParameter("@SuggestedDate", suggestion.SuggestedDate);
                command.AddParameter("@Rejected", suggestion.Rejected);
                command.AddParameter("@ApproverId", suggestion.ApproverId);
                command.AddParameter("@ApprovedDate", suggestion.ApprovedDate);
                command.AddParameter("@ChangeReasonId", suggestion.ChangeReasonId);
                command.AddParameter("@IsNew", suggestion.IsNew);
                command.AddParameter("@SuggestionEnteredById", suggestion.SuggestionEnteredById);
                command.AddParameter("@ApprovalEnteredById", suggestion.ApprovalEnteredById);
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Single throws when no component has this id.
        /// </summary>
        public async Task<Component> GetAsync(Guid componentId)
        {
            // Every selected row shares p.Id, so Get forms at most one group. Single therefore
            // fails only when the id has no property rows at all.
            return (await Get<Component>(
                "select p.* from ComponentProperty p where p.Id = @id",
                new List<(string, object)> { ("@id", componentId) })).Single();
        }

        /// <summary>
        /// Single throws when no component matches, or when more than one component shares this tag
        /// and location unit. Location unit ids are compared as their Guid.ToString() text.
        /// </summary>
        public async Task<Component> GetAsync(string tag, Guid locationUnitId)
        {
            // The location unit is bound as lowercase Guid text and compared case-sensitively with
            // Value. Example: a component whose LocationUnit value holds the same Guid in
            // uppercase letters is not found, and Single throws.
            return (await Get<Component>(
                @"SELECT p.* from ComponentProperty p
INNER JOIN ComponentProperty lunit ON p.Id = lunit.Id AND lunit.Name = 'LocationUnit'
INNER JOIN ComponentProperty tag ON p.Id = tag.Id AND tag.Name = 'Tag'
WHERE lunit.Value = @locationUnitId AND tag.Value = @tag",
                new List<(string, object)> { ("@locationUnitId", locationUnitId.ToString()), ("@tag", tag) })).Single();
        }
        #region All Tags

        /// <summary>
        /// Every distinct tag across all location units, so a tag used in two units is listed once.
        /// </summary>
        public async Task<List<string>> GetAllTagsAsync()
        {
            // Uses its own command; the reader is disposed before the list is returned.
            await using (var command = _connection.CreateCommand())
            {
                // DISTINCT collapses identical text only, so tags that differ in letter case are
                // listed separately.
                command.CommandText = "SELECT DISTINCT [Value] FROM ComponentProperty WHERE [Name] = 'Tag';";
                List<string> tags = new();
                await using (var reader = await command.ExecuteReaderAsync()) 
                {
                    while (await reader.ReadAsync())
                    {
                        // GetString(0) reads the tag text of each distinct value.
                        tags.Add(reader.GetString(0));
                    }
                }

                return tags;
            }
        }
        #endregion

        #region Search

        /// <summary>
        /// Task.Run moves query building and the awaited Get call off the caller's thread. Within
        /// the property branch, and within the suggestion branch, every criterion must hold; the
        /// two branches are joined by UNION, so a component found by either branch is returned.
        /// </summary>
        public Task<List<Component>> SearchAsync(SearchScopes scopes, params SearchCriteria[] searchCriteria)
        {
            return Task.Run(async () =>
            {
                var sqlBuilder = new StringBuilder();
                // Records that the property branch was written, so a following suggestion branch
                // must be joined with UNION to keep the IN list one valid compound select.
                var alreadyHaveIds = false;
                // One counter for the whole query, so the same criterion gets different parameter
                // names in each branch. Example: two criteria with Properties and AllSuggestions
                // produce @p0/@v0 and @p1/@v1 for properties, then @p2/@v2 and @p3/@v3 for
                // suggestions.
                int i = 0;
                List<(string, object)> parameters = new List<(string, object)>();
                // The outer select returns whole property rows for the matching ids, which is the
                // shape Get reads and reuses as its subquery.
                sqlBuilder.AppendLine("SELECT p.* from ComponentProperty p WHERE p.Id in (");
                if (scopes.HasFlag(SearchScopes.Properties))
                {
                    // With no criteria, this selects every component id that has any property row.
                    sqlBuilder.Append("select Id from ComponentProperty where 1 = 1");
                    foreach (var criterion in searchCriteria)
                    {
                        // Each criterion gets its own nested IN on Id because one property row
                        // carries only one Name, so two name conditions on the same row could
                        // never both match. Example: Tag contains 'A' and Stream equals X are
                        // tested on two different rows of the same component.
                        sqlBuilder.Append(" and Id in (select Id from ComponentProperty where 1 = 1" + CreateWhereClause(criterion, "[Name]", "[Value]", parameters, i++) + ")");
                    }

                    alreadyHaveIds = true;
                }

                // AllSuggestions takes precedence: when both suggestion flags are set,
                // LastSuggestion is ignored, because it is only reached through the else.
                if (scopes.HasFlag(SearchScopes.AllSuggestions))
                {
                    if (alreadyHaveIds)
                    {
                        sqlBuilder.AppendLine();
                        sqlBuilder.AppendLine("UNION");
                    }

                    // This scope matches any suggestion row ever stored for the component, whether
                    // older, rejected or approved. With no criteria it selects every component
                    // that has at least one suggestion.
                    sqlBuilder.Append("select ComponentId from ComponentPropertySuggestion where 1 = 1");
                    foreach (var criterion in searchCriteria)
                    {
                        sqlBuilder.Append(" and ComponentId in (select ComponentId from ComponentPropertySuggestion where 1 = 1" + CreateWhereClause(criterion, "[Name]", "[SuggestedValue]", parameters, i++) + ")");
                    }
                }
                else if (scopes.HasFlag(SearchScopes.LastSuggestion))
                {
                    if (alreadyHaveIds)
                    {
                        sqlBuilder.AppendLine();
                        sqlBuilder.AppendLine("UNION");
                    }

                    // The outer copy of LastSuggestionSql supplies ps.ComponentId for the IN list,
                    // and its trailing where 1 = 1 lets the criterion clauses follow directly.
                    sqlBuilder.Append(LastSuggestionSql);
                    foreach (var criterion in searchCriteria)
                    {
                        // Each criterion reruns the latest-suggestion query, so it is tested only
                        // against the newest suggestions per component and name. Example: Stream
                        // suggested as 'A' and later as 'B' makes an exact search for 'A' miss
                        // here, while AllSuggestions would still find it. The name column is
                        // qualified with ps because the joined subquery also has a Name column.
                        sqlBuilder.Append(" and ps.ComponentId in (" + LastSuggestionSql + CreateWhereClause(criterion, "ps.[Name]", "[SuggestedValue]", parameters, i++) + ")");
                    }
                }

                // Closes the outer IN. With neither Properties nor a suggestion flag set, nothing
                // is written inside, and SQLite treats that empty list as matching no rows.
                sqlBuilder.AppendLine(")");
                // Get adds these parameters to every one of its six commands, because the built
                // SQL is reused there as a subquery.
                return await Get<Component>(sqlBuilder.ToString(), parameters);
            });
        }

        /// <summary>
        /// Each criterion adds a parameter for the property name and one for the value, both
        /// suffixed by the index i. The match type decides the LIKE pattern. For Value "ab",
        /// Contains gives "%ab%", StartsWith gives "ab%", EndsWith gives "%ab". COLLATE NOCASE,
        /// when requested, applies to the value comparison only; the name is always matched
        /// exactly.
        /// </summary>
        private string CreateWhereClause(SearchCriteria criterion, string nameColumn, string valueColumn, List<(string, object)> parameters, int i)
        {
            // SQLite's NOCASE folds only ASCII letters, so letters outside ASCII still compare by
            // case even when CaseInsensitive is set.
            var caseInsensitive = criterion.CaseInsensitive ? " COLLATE NOCASE" : string.Empty;
            // The property name is bound before the switch and always compared with = and no
            // collation, so it must match the stored Name exactly, letter case included.
            parameters.Add(($"@p{i}", criterion.Property));
            switch (criterion.MatchType)
            {
                case MatchType.Exact:
                    // Exact binds the value unchanged and compares with =, so letter case matters
                    // unless NOCASE is appended.
                    parameters.Add(($"@v{i}", criterion.Value));
                    return $" and {nameColumn} = @p{i} and {valueColumn} = @v{i}{caseInsensitive}";
                case MatchType.Contains:
                    // The value is wrapped but not escaped, so a % or _ inside criterion.Value
                    // also acts as a LIKE wildcard. SQLite's LIKE ignores ASCII case by default,
                    // so the LIKE match types already ignore case for ASCII letters whether or not
                    // NOCASE is added.
                    parameters.Add(($"@v{i}", $"%{criterion.Value}%"));
                    return $" and {nameColumn} = @p{i} and {valueColumn} like @v{i}{caseInsensitive}";
                case MatchType.StartsWith:
                    // Example: Value 'ab' becomes 'ab%', which matches 'abc' and 'ab' but not
                    // 'cab'.
                    parameters.Add(($"@v{i}", $"{criterion.Value}%"));
                    return $" and {nameColumn} = @p{i} and {valueColumn} like @v{i}{caseInsensitive}";
                case MatchType.EndsWith:
                    // Example: Value 'ab' becomes '%ab', which matches 'cab' and 'ab' but not
                    // 'abc'.
                    parameters.Add(($"@v{i}", $"%{criterion.Value}"));
                    return $" and {nameColumn} = @p{i} and {valueColumn} like @v{i}{caseInsensitive}";
                default:
                    // Any MatchType other than the four handled above throws, which fails the
                    // whole search.
                    throw new ArgumentOutOfRangeException(nameof(criterion), criterion.MatchType, "Unrecognized match type.");
            }
        }
        #endregion

        /// <summary>
        /// The nine delete statements run in listed order as one command keyed by
        /// component.ComponentId, with no transaction assigned here.
        /// </summary>
        public async Task DeleteAsync(Component component)
        {
            await using (var command = _connection.CreateCommand())
            {
                command.CommandText = DeleteComponentSql;
                command.AddParameter("@componentId", component.ComponentId);
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Synchronous twin of DeleteAsync, using the same statement text and parameter.
        /// </summary>
        public void Delete(Component component)
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = DeleteComponentSql;
                command.AddParameter("@componentId", component.ComponentId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every suggestion for this component and property name, whether it is pending,
        /// approved or rejected.
        /// </summary>
        public void RemoveMatchingSuggestions(Guid componentId, string name)
        {
            using (var command = _connection.CreateCommand())
            {
                // Name is compared exactly, while ComponentId ignores letter case because that
                // column is declared NOCASE.
                command.CommandText = $@"DELETE FROM ComponentPropertySuggestion WHERE ComponentId = @componentId and Name = @name;";
                command.AddParameter("@componentId", componentId);
                command.AddParameter("@name", name);
                command.ExecuteNonQuery();
            }
        }

        public Task<List<ComponentHeader>> GetLiteForToursAsync(IEnumerable<Guid> tourIds)
        {
            // Header loading is synchronous, so this runs on the caller's thread and then returns
            // a completed task.
            return Task.FromResult(DoGetHeaders(null, tourIds.ToList()));
        }

        public Task<List<Component>> GetForToursAsync(IEnumerable<Guid> tourIds)
        {
            // Materialised so that Count and the indexer can be used while the placeholders are
            // written.
            var tourIdList = tourIds.ToList();
            var sql =
                new StringBuilder("SELECT p.* from ComponentProperty p WHERE p.Id in (select ComponentId from ComponentTourMap where TourId in (");
            List<(string, object)> parameters = new List<(string, object)>();
            // One parameter per tour id. Example: three tours give "in (@p_0,@p_1,@p_2)".
            for (int i = 0; i < tourIdList.Count; i++)
            {
                var k = $"@p_{i}";
                parameters.Add((k, tourIdList[i]));
                sql.Append(i + 1 < tourIdList.Count ? k + "," : k);
            }

            // Closes both the IN list and the subquery. An empty tour list gives "in ())", which
            // SQLite treats as an empty list, so no components are returned.
            sql.Append("))");
            // The task from Get is returned without awaiting it here; Get binds the same
            // parameters on each of its six commands.
            return Get<Component>(sql.ToString(), parameters);
        }

        public List<ComponentHeader> GetLiteForTours(IEnumerable<Guid> tourIds)
        {
            // Synchronous entry into the same tour mode of DoGetHeaders that GetLiteForToursAsync
            // uses.
            return DoGetHeaders(null, tourIds.ToList());
        }

        /// <summary>
        /// Returns null when no component has this tag in this location unit. If several do,
        /// ExecuteScalar takes the first id the query returns.
        /// </summary>
        public ComponentHeader GetLite(string tag, Guid locationUnitId)
        {
            using (var command = _connection.CreateCommand())
            {
                // With ExecuteScalar only the first row's Id is used, and there is no ORDER BY, so
                // which of several matches comes first is not fixed.
                command.CommandText =
                    @"SELECT DISTINCT tag.Id from ComponentProperty tag
INNER JOIN ComponentProperty lunit ON tag.Id = lunit.Id AND lunit.Name = 'LocationUnit'
WHERE tag.Name = 'Tag' AND lunit.Value = @locationUnitId AND tag.Value = @tag;";
                command.AddParameter("@tag", tag);
                command.AddParameter("@locationUnitId", locationUnitId.ToString());
                // ExecuteScalar gives null when the query returns no row, which falls through to
                // the null return below.
                var result = command.ExecuteScalar();
                // The result is turned into text and parsed, so a value that is not Guid text also
                // ends in the null return rather than an exception.
                if (result != null && Guid.TryParse(result.ToString(), out var componentId))
                {
                    // First is safe only while the header query returns this component. A
                    // component with a tag but no 'LocationUnit' row is filtered out there, and
                    // First would then throw.
                    return DoGetHeaders(componentId, null).First();
                }

                return null;
            }
        }

        /// <summary>
        /// The components are materialised once, so both lazy SelectMany projections read the same
        /// list. REPLACE overwrites rows with an existing PropertyId or SuggestionId. Properties
        /// and suggestions commit together or not at all.
        /// </summary>
        public async Task InsertOrUpdateAsync(IEnumerable<Component> components)
        {
            await _connection.OpenAsync();
            await using (var transaction = _connection.Connection.BeginTransaction())
            {
                try
                {
                    var componentsList = components.ToList();
                    var properties = componentsList.SelectMany(c => c.ComponentProperties.Values);
                    var suggestions =
                        componentsList.SelectMany(c => c.Suggestions.Values.SelectMany(i => i));
                    // REPLACE for both tables, properties first; a failure in either skips
                    // CommitAsync and reaches the rollback.
                    await InsertPropertiesAsync(properties, transaction, "REPLACE");
                    await InsertSuggestionsAsync(suggestions, transaction, "REPLACE");
                    await transaction.CommitAsync();
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Same as the list overload for a single component: REPLACE both kinds of row in one
        /// transaction, roll back and rethrow on failure.
        /// </summary>
        public async Task InsertOrUpdateAsync(Component component)
        {
            await _connection.OpenAsync();
            await using (var transaction = _connection.Connection.BeginTransaction())
            {
                try
                {
                    // The dictionary's values and the flattened suggestion lists are passed
                    // straight to the helpers, each of which walks its sequence once.
                    var properties = component.ComponentProperties.Values;
                    var suggestions =
                        component.Suggestions.Values.SelectMany(i => i);
                    await InsertPropertiesAsync(properties, transaction, "REPLACE");
                    await InsertSuggestionsAsync(suggestions, transaction, "REPLACE");
                    await transaction.CommitAsync();
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Tags within one location unit, each listed once. The unit id is matched as its
        /// Guid.ToString() text.
        /// </summary>
        public async Task<List<string>> GetTagsAsync(Guid locationUnitId)
        {
            await using (var command = _connection.CreateCommand())
            {
                command.CommandText = @"SELECT DISTINCT tag.Value from ComponentProperty tag
INNER JOIN ComponentProperty lunit ON tag.Id = lunit.Id AND lunit.Name = 'LocationUnit'
WHERE tag.Name = 'Tag' AND lunit.Value = @locationUnitId";
                // Bound as lowercase Guid text and compared case-sensitively with Value, as in
                // GetAsync(tag, locationUnitId).
                command.AddParameter("@locationUnitId", locationUnitId.ToString());
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    var list = new List<string>();

                    while (await reader.ReadAsync())
                    {
                        list.Add(reader.GetString(0));
                    }

                    return list;
                }
            }
        }

        /// <summary>
        /// Every component that has both a Tag and a LocationUnit row; components without a
        /// LocationUnit row are not listed.
        /// </summary>
        public List<ComponentHeader> GetAllLite()
        {
            return DoGetHeaders(null, null);
        }

        /// <summary>
        /// Three modes. Pass a component id for that one component, a tour list for components on
        /// those tours (none for an empty list), or neither for every component. All 'LocationUnit'
        /// lookup items are loaded in every mode, so that each header can resolve its LocationUnit.
        /// </summary>
        private List<ComponentHeader> DoGetHeaders(Guid? componentId, List<Guid> tourIdsParam)
        {
            // This lookup reader is disposed before the tour map command runs, so those two
            // readers are never open at the same time.
            using (var command = _connection.CreateCommand())
            {
                // Type is matched with NOCASE, so lookup rows whose Type differs only in letter
                // case are loaded too.
                command.CommandText =
                    @"SELECT Id, SysCode, Code, Description, Type, IsNew, IsDeleted, Rank, ParentId FROM LookupItem WHERE Type = 'LocationUnit' COLLATE NOCASE;";
                var locationUnits = new Dictionary<Guid, LookupItem>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Ordinals follow this command's own select list, not the table's physical
                        // column order.
                        var lu = new LookupItem
                        {
                            Id = reader.GetGuid(0),
                            SysCode = reader.GetString(1),
                            Code = reader.GetString(2),
                            Description = reader.GetString(3),
                            Type = reader.GetString(4),
                            IsNew = reader.GetBooleanOrDefault(5),
                            IsDeleted = reader.GetBooleanOrDefault(6),
                            Rank = reader.GetInt32OrDefault(7),
                            ParentId = reader.GetNullableGuid(8)
                        };
                        // Add throws on a repeated lookup Id, which would fail header loading in
                        // every mode.
                        locationUnits.Add(lu.Id, lu);
                    }
                }

                // Three command texts share this one command; componentId is checked first, then
                // tourIdsParam, and the table-wide query is used when both are null.
                using (var tourMapCommand = _connection.CreateCommand())
                {
                    // Tour mappings are read before the header query, because headers are matched
                    // to their tours in memory afterwards.
                    if (componentId != null)
                    {
                        // Single-component mode reads only that component's mappings, which are
                        // all of its tours.
                        tourMapCommand.CommandText =
                            "select Id, ComponentId, TourId from ComponentTourMap where ComponentId = @componentId;";
                        tourMapCommand.AddParameter("@componentId", componentId.Value);
                    }
                    else if (tourIdsParam != null)
                    {
                        // This self-join returns every mapping of any component that sits on at
                        // least one requested tour, not only the rows for the requested tours.
                        // Each header's TourIds therefore lists all tours of that component.
                        // Example: a component on tours A and B, queried for A only, gets TourIds
                        // [A, B].
                        var subSql = new StringBuilder();
                        subSql.Append(
                            "select distinct b.Id, b.ComponentId, b.TourId from ComponentTourMap a inner join ComponentTourMap b on a.ComponentId = b.ComponentId where a.TourId in (");
                        // Parameter names @p_0, @p_1 and so on are reused in the header command
                        // below; they belong to different commands, so they do not clash.
                        for (int i = 0; i < tourIdsParam.Count; i++)
                        {
                            var k = $"@p_{i}";
                            // Each tour id is bound as its own parameter, and only the generated
                            // names go into the SQL text.
                            tourMapCommand.AddParameter(k, tourIdsParam[i]);
                            subSql.Append(i + 1 < tourIdsParam.Count ? k + "," : k);
                        }

                        subSql.Append(");");
                        tourMapCommand.CommandText = subSql.ToString();
                    }
                    else
                    {
                        // All-components mode reads the whole mapping table, so every header can
                        // find its tours.
                        tourMapCommand.CommandText = "select Id, ComponentId, TourId from ComponentTourMap;";
                    }

                    // A plain list that the final projection scans once per header, so the work
                    // grows with the number of headers times the number of mappings.
                    var tourMappings = new List<ComponentTourMap>();
                    // This reader stays open while the header command runs, because the header
                    // code is nested inside its using block.
                    using (var reader = tourMapCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Ordinals follow the select list of whichever query was chosen: Id,
                            // ComponentId, TourId.
                            tourMappings.Add(new ComponentTourMap
                            {
                                Id = reader.GetGuid(0),
                                ComponentId = reader.GetGuid(1),
                                TourId = reader.GetGuid(2)
                            });
                        }

                        using (var subCommand = _connection.CreateCommand())
                        {
                            if (componentId != null)
                            {
                                // HeaderQuery ends in a where clause, so the filter is appended as
                                // one more and-condition.
                                subCommand.CommandText =
                                    HeaderQuery + @" and tag.[Id] = @componentId";
                                // The component id is bound again on this command, since the tour
                                // map command's parameters belong only to that command.
                                subCommand.AddParameter("@componentId", componentId.Value);
                            }
                            else if (tourIdsParam != null)
                            {
                                // Tour mode keeps only headers of components mapped to at least
                                // one requested tour.
                                var subSql = new StringBuilder();
                                subSql.Append(
                                    " and tag.[Id] in (select ComponentId from ComponentTourMap where TourId in (");
                                for (int i = 0; i < tourIdsParam.Count; i++)
                                {
                                    var k = $"@p_{i}";
                                    subCommand.AddParameter(k, tourIdsParam[i]);
                                    subSql.Append(i + 1 < tourIdsParam.Count ? k + "," : k);
                                }

                                // Closes both the IN list and the subquery; an empty tour list
                                // gives an empty IN list and no headers.
                                subSql.Append("))");
                                subCommand.CommandText = HeaderQuery + subSql;
                            }
                            else
                            {
                                // No filter, so every component with Tag and LocationUnit rows
                                // gets a header.
                                subCommand.CommandText = HeaderQuery;
                            }

                            // Raw rows are collected first and parsed only after the reader is
                            // disposed, so a parse error surfaces after the query has finished.
                            var stubs = new List<ComponentHeaderQueryStub>();
                            using (var subReader = subCommand.ExecuteReader())
                            {
                                while (subReader.Read())
                                {
                                    // Ordinals 0 to 15 follow HeaderQuery's select list; adding or
                                    // moving a column there means changing these indexes.
                                    stubs.Add(new ComponentHeaderQueryStub
                                    {
                                        Id = subReader.GetGuid(0),
                                        Tag = subReader.GetStringOrDefault(1),
                                        IsNew = subReader.GetStringOrDefault(2),
                                        LUnit = subReader.GetStringOrDefault(3),
                                        Dtm = subReader.GetStringOrDefault(4),
                                        Cvs = subReader.GetStringOrDefault(5),
                                        Nde = subReader.GetStringOrDefault(6),
                                        Stream = subReader.GetStringOrDefault(7),
                                        LocationDescription = subReader.GetStringOrDefault(8),
                                        RouteSequence = subReader.GetStringOrDefault(9),
                                        IsEdited = subReader.GetInt32OrDefault(10),
                                        IsMonitored = subReader.GetInt32OrDefault(11),
                                        IsRepaired = subReader.GetInt32OrDefault(12),
                                        IsLeaking = subReader.GetInt32OrDefault(13),
                                        LastM21Passed = subReader.GetStringOrDefault(14),
                                        LastAvoPassed = subReader.GetStringOrDefault(15)
                                    });
                                }
                            }

                            // Every header needs a LocationUnit value that parses as a Guid and is
                            // present in the LookupItem rows loaded above. Otherwise Guid.Parse
                            // throws a FormatException, or the indexer throws
                            // KeyNotFoundException, and the whole list fails. TourIds is null
                            // rather than empty when a component has no tour mapping.
                            return stubs
                                .Select(stub => new
                                {
                                    stub,
                                    tourIds = tourMappings.Where(tm => tm.ComponentId == stub.Id).Select(tm => tm.TourId)
                                        .Distinct().ToList()
                                })
                                .Select(t => new ComponentHeader
                                {
                                    Id = t.stub.Id,
                                    Tag = t.stub.Tag,
                                    IsNew = BooleanParse(t.stub.IsNew),
                                    LocationUnit = locationUnits[Guid.Parse(t.stub.LUnit)],
                                    Dtm = BooleanParse(t.stub.Dtm),
                                    Cvs = BooleanParse(t.stub.Cvs),
                                    Nde = BooleanParse(t.stub.Nde),
                                    StreamId = GuidParse(t.stub.Stream),
                                    LocationDescription = t.stub.LocationDescription,
                                    RouteSequence = DecimalParse(t.stub.RouteSequence),
                                    TourIds = t.tourIds.Any() ? t.tourIds : null,
                                    IsEdited = t.stub.IsEdited > 0,
                                    IsMonitored = t.stub.IsMonitored > 0,
                                    IsRepaired = t.stub.IsRepaired > 0,
                                    IsLeaking = t.stub.IsLeaking > 0,
                                    LastM21Passed = NullableBooleanParse(t.stub.LastM21Passed),
                                    LastAvoPassed = NullableBooleanParse(t.stub.LastAvoPassed)
                                })
                                .ToList();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empty text reads as false. True/False parse ignoring case, Yes/No are accepted ignoring
        /// case, and anything else throws.
        /// </summary>
        private bool BooleanParse(string s)
        {
            // Example: null or "  " gives false, "yes" gives true, "TRUE" gives true through
            // TryParse, and "1" reaches the throw.
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (Boolean.TryParse(s, out bool result)) return result;
            // Yes and No compare under the invariant culture ignoring case, so "NO" gives false.
            if (s.Equals("No", StringComparison.InvariantCultureIgnoreCase)) return false;
            if (s.Equals("Yes", StringComparison.InvariantCultureIgnoreCase)) return true;
            // A plain Exception, not a FormatException; inside DoGetHeaders it aborts the whole
            // header list.
            throw new Exception($"Failed to parse string '{s}' to a boolean.");
        }

        /// <summary>
        /// Empty text reads as 0. Other text goes through decimal.Parse with the current culture
        /// and throws when it is not a number.
        /// </summary>
        private decimal DecimalParse(string s)
        {
            // A missing RouteSequence and a stored "0" both read as 0.
            if (string.IsNullOrWhiteSpace(s)) return 0;
            // The current culture decides the decimal and group separators, so the same stored
            // text can parse to a different number, or fail, under another culture.
            return decimal.Parse(s);
        }
        /// <summary>
        /// Empty text gives Guid.Empty; text that is not a Guid throws.
        /// </summary>
        private Guid GuidParse(string s)
        {
            // A missing Stream gives Guid.Empty on the header rather than null.
            if (string.IsNullOrWhiteSpace(s)) return Guid.Empty;
            // Guid.Parse accepts the usual Guid text forms, such as with or without hyphens or
            // braces; anything else throws a FormatException and fails the header list.
            return Guid.Parse(s);
        }
        /// <summary>
        /// Null or empty text gives null. Otherwise the text must be "True" or "False", ignoring
        /// case, or bool.Parse throws.
        /// </summary>
        private bool? NullableBooleanParse(string s)
        {
            // This matches HeaderQuery, whose Last*Passed columns yield only 'True', 'False' or
            // null.
            if (string.IsNullOrWhiteSpace(s)) return null;
            return bool.Parse(s);
        }

        /// <summary>
        /// Returns true when no InspectionWhy of this component on the given tours is left without
        /// a matching AVO or M21 inspection. A why of another inspection type has neither match, so
        /// it counts as outstanding. With no tour ids, the IN list is empty, no row is read, and
        /// the result is true.
        /// </summary>
        public bool IsTourComplete(Guid componentId, List<Guid> tourIds)
        {
            using (var command = _connection.CreateCommand())
            {
                // Post-increment makes the first parameter @tid_0.
                var i = 0;
                var tourParams = new List<string>();
                // tourIds is walked once to number the parameters; each id becomes its own bound
                // parameter rather than text in the SQL.
                foreach (var id in tourIds)
                {
                    var param = $"@tid_{i++}";
                    tourParams.Add(param);
                    command.AddParameter(param, id);
                }

                // Tour parameters are numbered @tid_0, @tid_1, ... and spliced into the IN list.
                // Example: two tours give "in (@tid_0, @tid_1)".
                command.CommandText = @"select iw.WhyId
from InspectionWhy iw
left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'AVO')
left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
where iw.ComponentId = @componentId and iw.TourId in (" + string.Join(", ", tourParams) +
                                      ") and avo.Id is null and m21.Id is null";
                // The AVO match here requires the why's type to be the 'AVO' lookup item, while
                // HeaderQuery's IsMonitored matches AVO rows on avo.TypeId. This check is also
                // limited to the given tours, whereas IsMonitored covers every why of the
                // component.
                command.AddParameter("@componentId", componentId);
                using (var reader = command.ExecuteReader())
                {
                    // Read returns false when no outstanding why exists. The first row alone
                    // decides, so any further rows are never read.
                    return !reader.Read();
                }
            }
        }

        /// <summary>
        /// Used in this class only by GetAllSuggestionsAsync. Get builds suggestions with its own
        /// copy of this mapping, so a change to the suggestion columns has to be made in both
        /// places.
        /// </summary>
        private static async Task<List<ComponentPropertySuggestion>> SuggestionsFromDataReader(
            DbDataReader reader)
        {
            var list = new List<ComponentPropertySuggestion>();
            while (await reader.ReadAsync())
            {
                // Ordinals 0 to 14 follow the CREATE TABLE order in CreateTablesAsync.
                var suggestion = new ComponentPropertySuggestion
                {
                    ComponentId = reader.GetGuid(0),
                    SuggestionId = reader.GetGuid(1),
                    Name = reader.GetString(2),
                    Type = reader.GetString(3),
                    LookupType = reader.GetStringOrDefault(4),
                    SuggestedValue = reader.GetStringOrDefault(5),
                    SuggesterId = reader.GetGuid(6),
                    SuggestedDate = reader.GetDateTime(7),
                    Rejected = reader.GetNullableBoolean(8),
                    ApproverId = reader.GetNullableGuid(9),
                    ApprovedDate = reader.GetNullableDateTime(10),
                    ChangeReasonId = reader.GetGuid(11),
                    IsNew = reader.GetBoolean(12),
                    SuggestionEnteredById = reader.GetGuid(13),
                    ApprovalEnteredById = reader.GetNullableGuid(14)
                };
                list.Add(suggestion);
            }

            return list;
        }

        /// <summary>
        /// The caller's SQL must return ComponentProperty columns in table order, because rows are
        /// read by ordinal 0 to 5, and must expose an Id column for the related-table subqueries;
        /// "select p.*" meets both. TComponent must be Component or one of its base types or
        /// interfaces, or the final Cast throws InvalidCastException.
        /// </summary>
        private async Task<List<TComponent>> Get<TComponent>(
            string componentPropertySql, ICollection<(string, object)> additionalParameters = null)
            where TComponent : IComponent
        {
            await using (var propertyCommand = _connection.CreateCommand())
            {
                List<ComponentProperty> properties;
                IEnumerable<IGrouping<Guid, ComponentProperty>> propertyGroups;
                propertyCommand.CommandText = componentPropertySql;
                // A null list means the SQL has no parameters; the same null check guards each
                // related command below.
                if (additionalParameters != null)
                {
                    foreach (var (name, value) in additionalParameters)
                    {
                        propertyCommand.AddParameter(name, value);
                    }
                }
                // The property reader stays open through all the related queries, because their
                // commands and readers are nested inside this using block.
                await using (var propertyReader = await propertyCommand.ExecuteReaderAsync())
                {
                    properties = new List<ComponentProperty>();
                    while (await propertyReader.ReadAsync())
                    {
                        // Ordinals match the ComponentProperty DDL order: PropertyId, Id, Name,
                        // Type, Value, OriginalValue.
                        var property = new ComponentProperty
                        {
                            PropertyId = propertyReader.GetGuid(0),
                            Id = propertyReader.GetGuid(1),
                            Name = propertyReader.GetString(2),
                            Type = propertyReader.GetString(3),
                            Value = propertyReader.GetStringOrDefault(4),
                            OriginalValue = propertyReader.GetStringOrDefault(5)
                        };
                        properties.Add(property);
                    }

                    // Grouping by Id turns the flat property rows into one group per component. A
                    // query that returns no property rows yields an empty result list.
                    propertyGroups = properties.GroupBy(p => p.Id);

                    // Related tables load in a fixed order: whys, AVO inspections, M21
                    // inspections, attempts and suggestions. Each is grouped into a dictionary by
                    // ComponentId before the next one starts.
                    await using (var inspectionWhyCommand = _connection.CreateCommand())
                    {
                        // The component SQL is reused as a subquery for every related table, so it
                        // must expose a column named Id and must not end with a semicolon. Each
                        // command gets its own copy of the same parameters, because parameters
                        // cannot be shared between commands. For example, GetByTagAsync's "@tag"
                        // is added six times in total, once for the property command and once for
                        // each related table.
                        inspectionWhyCommand.CommandText = "select distinct m.* from InspectionWhy m inner join (" + componentPropertySql + ") sub on m.ComponentId = sub.Id;";
                        if (additionalParameters != null)
                        {
                            foreach (var (name, value) in additionalParameters)
                            {
                                inspectionWhyCommand.AddParameter(name, value);
                            }
                        }
                        await using (var inspectionWhyReader =
                            await inspectionWhyCommand.ExecuteReaderAsync())
                        {
                            var inspectionWhys =
                                new Dictionary<Guid, List<InspectionWhy>>();
                            while (await inspectionWhyReader.ReadAsync())
                            {
                                // Reads m.* by ordinal, assuming ComponentId, TourId,
                                // InspectionTypeId and WhyId in that column order.
                                var inspectionWhy = new InspectionWhy
                                {
                                    ComponentId = inspectionWhyReader.GetGuid(0),
                                    TourId = inspectionWhyReader.GetGuid(1),
                                    InspectionTypeId = inspectionWhyReader.GetGuid(2),
                                    WhyId = inspectionWhyReader.GetGuid(3)
                                };
                                // The first row for a component creates its list, and later rows
                                // append to it. Example: three why rows for component C end up as
                                // one list of three under key C.
                                if (!inspectionWhys.ContainsKey(inspectionWhy.ComponentId))
                                {
                                    inspectionWhys[inspectionWhy.ComponentId] =
                                        new List<InspectionWhy>();
                                }

                                inspectionWhys[inspectionWhy.ComponentId]
                                    .Add(inspectionWhy);
                            }

                            await using (var avoInspectionCommand = _connection.CreateCommand())
                            {
                                // DISTINCT is needed because the join repeats each related row
                                // once per property row of its component. Example: a component
                                // with 12 property rows and 2 AVO inspections yields 24 joined
                                // rows, which DISTINCT brings back to 2. The same holds for the
                                // other related queries.
                                avoInspectionCommand.CommandText = "select distinct m.* from AVOInspection m inner join (" + componentPropertySql + ") sub on m.ComponentId = sub.Id;";
                                if (additionalParameters != null)
                                {
                                    foreach (var (name, value) in additionalParameters)
                                    {
                                        avoInspectionCommand.AddParameter(name, value);
                                    }
                                }
                                await using (var avoInspectionReader =
                                    await avoInspectionCommand.ExecuteReaderAsync())
                                {
                                    var avoInspections =
                                        new Dictionary<Guid, List<AVOInspection>>();
                                    while (await avoInspectionReader.ReadAsync())
                                    {
                                        // Ordinals 0 to 13 follow AVOInspection's column order as
                                        // read from m.*; Pass, ManualEntryGps and BarcodeScanned
                                        // are read as non-nullable booleans.
                                        var inspection = new AVOInspection
                                        {
                                            Id = avoInspectionReader.GetGuid(0),
                                            ComponentId = avoInspectionReader.GetGuid(1),
                                            TechId = avoInspectionReader.GetGuid(2),
                                            WhyId = avoInspectionReader.GetGuid(3),
                                            TypeId = avoInspectionReader.GetGuid(4),
                                            TimeStamp = avoInspectionReader.GetDateTime(5),
                                            Pass = avoInspectionReader.GetBoolean(6),
                                            Accuracy = avoInspectionReader.GetNullableDouble(7),
                                            Longitude = avoInspectionReader.GetNullableDouble(8),
                                            Latitude = avoInspectionReader.GetNullableDouble(9),
                                            Altitude = avoInspectionReader.GetNullableDouble(10),
                                            DetectorTypeId = avoInspectionReader.GetGuid(11),
                                            ManualEntryGps = avoInspectionReader.GetBoolean(12),
                                            BarcodeScanned = avoInspectionReader.GetBoolean(13),
                                        };
                                        if (!avoInspections.ContainsKey(inspection.ComponentId))
                                        {
                                            avoInspections[inspection.ComponentId] =
                                                new List<AVOInspection>();
                                        }

                                        avoInspections[inspection.ComponentId].Add(inspection);
                                    }

                                    await using (var m21InspectionCommand = _connection.CreateCommand())
                                    {
                                        // Columns are read by ordinal from "m.*", so this mapping
                                        // depends on the physical column order of
                                        // ComponentInspection. The AVOInspection, Attempt,
                                        // InspectionWhy and suggestion readers depend on their
                                        // table orders in the same way.
                                        m21InspectionCommand.CommandText = "select distinct m.* from ComponentInspection m inner join (" + componentPropertySql + ") sub on m.ComponentId = sub.Id;";
                                        if (additionalParameters != null)
                                        {
                                            foreach (var (name, value) in additionalParameters)
                                            {
                                                m21InspectionCommand.AddParameter(name, value);
                                            }
                                        }
                                        await using (var m21InspectionReader =
                                            await m21InspectionCommand.ExecuteReaderAsync())
                                        {
                                            var m21Inspections =
                                                new Dictionary<Guid, List<ComponentInspection>>();
                                            while (await m21InspectionReader.ReadAsync())
                                            {
                                                // Thirty columns, ordinals 0 to 29, are read from
                                                // m.* in ComponentInspection's column order.
                                                // Nullable readers are used for the location,
                                                // reading and time columns, while Instrument,
                                                // LeakPoint, InspectionRepair and InspectionNotes
                                                // use GetString.
                                                var inspection =
                                                    new ComponentInspection
                                                    {
                                                        Id = m21InspectionReader.GetGuid(0),
                                                        ComponentId =
                                                            m21InspectionReader.GetGuid(1),
                                                        Latitude = m21InspectionReader
                                                            .GetNullableDouble(2),
                                                        Longitude = m21InspectionReader
                                                            .GetNullableDouble(3),
                                                        Accuracy = m21InspectionReader
                                                            .GetNullableDouble(4),
                                                        Altitude = m21InspectionReader
                                                            .GetNullableDouble(5),
                                                        IsRemonitor =
                                                            m21InspectionReader
                                                                .GetNullableBoolean(6),
                                                        AvoInspection =
                                                            m21InspectionReader
                                                                .GetNullableBoolean(7),
                                                        AvoPass = m21InspectionReader
                                                            .GetNullableBoolean(8),
                                                        Instrument =
                                                            m21InspectionReader.GetString(9),
                                                        LeakPoint =
                                                            m21InspectionReader.GetString(10),
                                                        BackgroundReading = m21InspectionReader
                                                            .GetNullableFloat(11),
                                                        MaxReading = m21InspectionReader
                                                            .GetNullableFloat(12),
                                                        InspectionRepair =
                                                            m21InspectionReader
                                                                .GetString(13),
                                                        InspectionNotes =
                                                            m21InspectionReader.GetString(
                                                                14),
                                                        InspectorId =
                                                            m21InspectionReader
                                                                .GetNullableGuid(15),
                                                        IsLeak = m21InspectionReader
                                                            .GetNullableBoolean(16),
                                                        NetReading = m21InspectionReader
                                                            .GetNullableFloat(17),
                                                        SampleStartTime =
                                                            m21InspectionReader
                                                                .GetNullableDateTime(18),
                                                        SampleEndTime = m21InspectionReader
                                                            .GetNullableDateTime(19),
                                                        DwellStartTime = m21InspectionReader
                                                            .GetNullableDateTime(20),
                                                        DwellEndTime = m21InspectionReader
                                                            .GetNullableDateTime(21),
                                                        UtcDateTime = m21InspectionReader
                                                            .GetNullableDateTime(22),
                                                        EmissionPoint = m21InspectionReader.GetNullableGuid(23),
                                                        M21Why = m21InspectionReader.GetGuid(24),
                                                        M21Variance = m21InspectionReader.GetGuid(25),
                                                        TargetSampleTime= m21InspectionReader.GetInt32(26),
                                                        TargetDwellTime = m21InspectionReader.GetInt32(27),
                                                        BarcodeScanned = m21InspectionReader.GetBoolean(28),
                                                        ManualEntryGps = m21InspectionReader.GetBoolean(29),
                                                    };
                                                if (!m21Inspections.ContainsKey(
                                                    inspection.ComponentId))
                                                {
                                                    m21Inspections[inspection.ComponentId] =
                                                        new List<ComponentInspection>();
                                                }

                                                m21Inspections[inspection.ComponentId]
                                                    .Add(inspection);
                                            }

                                            await using (var attemptCommand = _connection.CreateCommand())
                                            {
                                                // Attempt rows are loaded the same way, joined to
                                                // the component ids that the caller's SQL selects.
                                                attemptCommand.CommandText = "select distinct m.* from Attempt m inner join (" + componentPropertySql + ") sub on m.ComponentId = sub.Id;";
                                                if (additionalParameters != null)
                                                {
                                                    foreach (var (name, value) in additionalParameters)
                                                    {
                                                        attemptCommand.AddParameter(name, value);
                                                    }
                                                }
                                                await using (var attemptReader =
                                                    await attemptCommand.ExecuteReaderAsync())
                                                {
                                                    var attempts =
                                                        new Dictionary<Guid, List<Attempt>>();
                                                    while (await attemptReader.ReadAsync())
                                                    {
                                                        // Ordinals 0 to 7 follow Attempt's column order;
                                                        // only AttemptBy uses GetStringOrDefault.
                                                        var attempt =
                                                            new Attempt
                                                            {
                                                                Id =
                                                                    attemptReader
                                                                        .GetGuid(0),
                                                                ComponentId =
                                                                    attemptReader
                                                                        .GetGuid(1),
                                                                TechnicianId =
                                                                    attemptReader
                                                                        .GetGuid(2),
                                                                DatePerformed =
                                                                    attemptReader
                                                                        .GetDateTime(3),
                                                                AttemptTypeId =
                                                                    attemptReader
                                                                        .GetGuid(4),
                                                                AttemptMethodId =
                                                                    attemptReader
                                                                        .GetGuid(5),
                                                                IsDirectedMaintenance =
                                                                    attemptReader
                                                                        .GetBoolean(6),
                                                                AttemptBy = attemptReader
                                                                    .GetStringOrDefault(7)
                                                            };
                                                        if (!attempts.ContainsKey(
                                                            attempt.ComponentId))
                                                        {
                                                            attempts[attempt.ComponentId]
                                                                = new List<Attempt>();
                                                        }

                                                        attempts[attempt.ComponentId]
                                                            .Add(attempt);
                                                    }

                                                    await using (var suggestionCommand = _connection.CreateCommand())
                                                    {
                                                        // Suggestions load last, with the same column
                                                        // mapping as SuggestionsFromDataReader written out
                                                        // inline below.
                                                        suggestionCommand.CommandText = "select distinct m.* from ComponentPropertySuggestion m inner join (" + componentPropertySql + ") sub on m.ComponentId = sub.Id;";
                                                        if (additionalParameters != null)
                                                        {
                                                            foreach (var (name, value) in additionalParameters)
                                                            {
                                                                suggestionCommand.AddParameter(name, value);
                                                            }
                                                        }
                                                        await using (var suggestionReader =
                                                            await suggestionCommand.ExecuteReaderAsync())
                                                        {
                                                            var suggestions =
                                                                new Dictionary<Guid,
                                                                    List<
                                                                        ComponentPropertySuggestion
                                                                    >>();
                                                            while (await suggestionReader.ReadAsync()
                                                            )
                                                            {
                                                                // Ordinals 0 to 14, the same positions that
                                                                // SuggestionsFromDataReader reads.
                                                                var suggestion =
                                                                    new
                                                                        ComponentPropertySuggestion
                                                                        {
                                                                            ComponentId =
                                                                                suggestionReader
                                                                                    .GetGuid(0),
                                                                            SuggestionId =
                                                                                suggestionReader
                                                                                    .GetGuid(1),
                                                                            Name =
                                                                                suggestionReader
                                                                                    .GetString(2),
                                                                            Type =
                                                                                suggestionReader
                                                                                    .GetString(3),
                                                                            LookupType =
                                                                                suggestionReader
                                                                                    .GetStringOrDefault(
                                                                                        4),
                                                                            SuggestedValue =
                                                                                suggestionReader
                                                                                    .GetStringOrDefault(
                                                                                        5),
                                                                            SuggesterId =
                                                                                suggestionReader
                                                                                    .GetGuid(6),
                                                                            SuggestedDate =
                                                                                suggestionReader
                                                                                    .GetDateTime(7),
                                                                            Rejected =
                                                                                suggestionReader
                                                                                    .GetNullableBoolean(
                                                                                        8),
                                                                            ApproverId =
                                                                                suggestionReader
                                                                                    .GetNullableGuid(9),
                                                                            ApprovedDate =
                                                                                suggestionReader
                                                                                    .GetNullableDateTime(10),
                                                                            ChangeReasonId =
                                                                                suggestionReader
                                                                                    .GetGuid(11),
                                                                            IsNew =
                                                                                suggestionReader
                                                                                    .GetBoolean(12),
                                                                            SuggestionEnteredById = suggestionReader.GetGuid(13),
                                                                            ApprovalEnteredById = suggestionReader.GetNullableGuid(14)
                                                                        };
                                                                // Add is used here instead of indexer assignment;
                                                                // the ContainsKey check keeps it from throwing.
                                                                if (!suggestions.ContainsKey(
                                                                    suggestion.ComponentId))
                                                                {
                                                                    suggestions.Add(
                                                                        suggestion
                                                                            .ComponentId,
                                                                        new List<
                                                                            ComponentPropertySuggestion
                                                                        >());
                                                                }

                                                                suggestions[suggestion
                                                                    .ComponentId]
                                                                    .Add(suggestion);
                                                            }

                                                            // Properties are keyed by Name, ignoring case. Two
                                                            // properties of one component whose names differ
                                                            // only by case, or repeat exactly, make ToDictionary
                                                            // throw. Suggestions are grouped by Name, also
                                                            // ignoring case, and each list is ordered newest
                                                            // SuggestedDate first. Related collections default
                                                            // to empty lists, never null, for components that
                                                            // have no rows in those tables.
                                                            return propertyGroups
                                                                .Select(
                                                                    propertyGroup =>
                                                                        new Component
                                                                        {
                                                                            ComponentProperties =
                                                                                propertyGroup
                                                                                    .ToDictionary(
                                                                                        p => p.Name,
                                                                                        comparer: new Cyvotro.Common.Util.Comparers
                                                                                            .CaseInsensitiveComparer()),
                                                                            InspectionWhys
                                                                                = inspectionWhys
                                                                                      .GetValueOrDefault(
                                                                                          propertyGroup
                                                                                              .Key) ??
                                                                                  new List<
                                                                                      InspectionWhy
                                                                                  >(),
                                                                            AVOInspections =
                                                                                avoInspections
                                                                                    .GetValueOrDefault(
                                                                                        propertyGroup
                                                                                            .Key) ??
                                                                                new List<
                                                                                    AVOInspection
                                                                                >(),
                                                                            ComponentInspections =
                                                                                m21Inspections
                                                                                    .GetValueOrDefault(
                                                                                        propertyGroup.Key) ?? new List<ComponentInspection>(),
                                                                            Attempts =
                                                                                attempts
                                                                                    .GetValueOrDefault(
                                                                                        propertyGroup
                                                                                            .Key) ??
                                                                                new List<Attempt
                                                                                >(),
                                                                            Suggestions =
                                                                                (suggestions
                                                                                        .GetValueOrDefault(
                                                                                            propertyGroup
                                                                                                .Key) ??
                                                                                    new List<
                                                                                        ComponentPropertySuggestion
                                                                                    >())
                                                                                .GroupBy(
                                                                                    s => s.Name)
                                                                                .ToDictionary(k =>
                                                                                        k.Key,
                                                                                    v => v
                                                                                        .OrderByDescending(
                                                                                            s =>
                                                                                                s.SuggestedDate)
                                                                                        .ToList(),
                                                                                    comparer: new Cyvotro.Common.Util.Comparers.CaseInsensitiveComparer())
                                                                        })
                                                                .Cast<TComponent>().ToList();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the raw header row as read, before the flags are parsed into a ComponentHeader.
        /// </summary>
        private sealed class ComponentHeaderQueryStub
        {
            /// <summary>
            /// The component id, read with GetGuid from HeaderQuery's first column.
            /// </summary>
            public Guid Id { get; set; }
            public string Tag { get; set; }
            /// <summary>
            /// Raw IsNew property text, parsed by BooleanParse. Example: a component whose IsNew
            /// row holds 'False' is returned by GetNewIdsAsync, because the row exists, yet its
            /// header has IsNew false.
            /// </summary>
            public string IsNew { get; set; }
            /// <summary>
            /// LocationUnit text; it must parse as a Guid that is found among the loaded lookup
            /// items.
            /// </summary>
            public string LUnit { get; set; }
            public string Dtm { get; set; }
            public string Cvs { get; set; }
            public string Nde { get; set; }
            /// <summary>
            /// Stream text, turned into StreamId by GuidParse, with Guid.Empty when absent.
            /// </summary>
            public string Stream { get; set; }
            public string LocationDescription { get; set; }
            /// <summary>
            /// RouteSequence text, turned into a decimal by DecimalParse under the current culture.
            /// </summary>
            public string RouteSequence { get; set; }
            /// <summary>
            /// 0 or 1 from HeaderQuery's CASE expressions; the header flag is true when the value
            /// is above 0.
            /// </summary>
            public int IsEdited { get; set; }
            public int IsMonitored { get; set; }
            public int IsRepaired { get; set; }
            public int IsLeaking { get; set; }
            /// <summary>
            /// 'True', 'False' or null, turned into a nullable bool by NullableBooleanParse.
            /// </summary>
            public string LastM21Passed { get; set; }
            public string LastAvoPassed { get; set; }
        }
    }
}
