/*
 * Stores and loads components in a SQLite table whose shape is built at run time: a fixed set of
 * leading columns from _specialColumns, then a _Val and _OVal column pair for each property
 * definition read from ComponentDefinitionProperty plus the built-in required ones.
 * CreateTablesAsync creates or widens that table, adds an insert trigger that sets IsEdited, and
 * creates the suggestion table. Every method that returns Component or IComponent objects goes
 * through Get, which takes an id query, runs one five-result-set command and builds components
 * from column ordinals cached in _definitions. The header methods use the same id-query pattern
 * but return lighter ComponentHeader rows, with status flags computed in SQL. Writes group
 * property values by component id into one parameterized INSERT or REPLACE per row, then write
 * suggestions in a second transaction. The order of _specialColumns and the cached ordinals are
 * shared by table creation, insert and read, so all three must agree.
 */
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Object;
using Cyvotro.Common.Util.Comparers;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Each instance wraps one MobileDatabaseConnection and keeps its own definition cache, so that
    /// cache is per instance. CreateTablesAsync refreshes it, and later loads and inserts reuse it.
    /// </summary>
    public class ComponentDataAccessor : IComponentDataAccessor, ICreateTables
    {
        /// <summary>
        /// The column order here is relied on, because SuggestionsFromDataReaderAsync reads select
        /// * results by ordinals 0 to 14 in exactly this sequence. SuggestionId is the primary key,
        /// so the REPLACE INTO statements below overwrite an existing suggestion with the same id.
        /// ComponentId and the other id columns compare case-insensitively through COLLATE NOCASE.
        /// </summary>
        public const string ComponentPropertySuggestionDdl = @"CREATE TABLE IF NOT EXISTS 'ComponentPropertySuggestion' (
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
        /// <summary>
        /// Every command this class creates comes from this connection. Only the two bulk write
        /// methods call OpenAsync on it; the other methods use it in whatever state it is in.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;
        private const string DeleteComponentSql = @"delete from Component where Id = @componentId;
delete from Attempt where ComponentId = @componentId;
delete from ComponentPropertySuggestion where ComponentId = @componentId;
delete from InspectionWhy where ComponentId = @componentId;
delete from ComponentInspection where ComponentId = @componentId;
delete from AVOInspection where ComponentId = @componentId;
delete from AttemptHistory where ComponentId = @componentId;
delete from ComponentTourMap where ComponentId = @componentId;
delete from InspectionHistory where ComponentId = @componentId;";

        /// <summary>
        /// Format string whose {0} takes an id query that returns an Id column; GetHeaderSql fills
        /// it in. The r subquery counts inspection reasons that have no matching AVO or M21
        /// inspection, and IsMonitored is 1 when a component has none. IsRepaired is 1 in two
        /// cases: a leaking M21 was followed by an attempt and a later non-leaking M21, with no
        /// failed AVO after that; or a failed AVO was followed by an attempt and a later passing
        /// AVO or non-leaking M21, with no leaking M21 after that. IsLeaking compares the latest
        /// M21 with the latest AVO.
        /// </summary>
        private const string HeaderSql = @"SELECT
c.Id,
c.Tag_Val AS [Tag],
c.IsNew,
lu.Id as [LUnit_Id],
lu.SysCode as [LUnit_SysCode],
lu.Code as [LUnit_Code],
lu.Description as [LUnit_Desc],
lu.Rank as [LUnit_Rank],
lu.Type as [LUnit_Type],
lu.ParentId as [LUnit_ParentId],
lu.IsDeleted as [LUnit_IsDeleted],
lu.IsNew as [LUnit_IsNew],
c.LocationDescription_Val AS [LocationDescription],
c.RouteSequence_Val AS [RouteSequence],
c.Dtm_Val AS [DTM],
c.ClosedVentSystem_Val AS [CVS],
c.NoDetectableEmissions_Val AS [NDE],
c.Stream_Val AS [Stream],
c.IsEdited,
CASE WHEN r.ComponentId IS NULL THEN 1 WHEN r.Remaining = 0 THEN 1 ELSE 0 END AS [IsMonitored],
CASE WHEN m21Repaired.Id IS NOT NULL OR avoRepaired.Id IS NOT NULL THEN 1 ELSE 0 END AS [IsRepaired],
CASE WHEN (ci.Id IS NOT NULL AND ci.IsLeak = 1) OR (avo.Id IS NOT NULL AND avo.Pass = 0 AND (ci.Id IS NULL OR avo.Timestamp > ci.UtcDateTime)) THEN 1 ELSE 0 END AS [IsLeaking],
CASE WHEN ci.Id IS NULL THEN NULL WHEN ci.IsLeak = 1 THEN 'False' ELSE 'True' END AS [LastM21Passed],
CASE WHEN avo.Id IS NULL THEN NULL WHEN avo.Pass = 1 THEN 'True' ELSE 'False' END AS [LastAvoPassed]
FROM Component c
INNER JOIN ({0}) sub ON c.Id = sub.Id
LEFT JOIN (
        SELECT iw.ComponentId, count(iw.WhyId) AS [Remaining]
        FROM InspectionWhy iw
            LEFT JOIN AVOInspection avo ON avo.ComponentId = iw.ComponentId AND avo.WhyId = iw.WhyId AND iw.InspectionTypeId = (SELECT Id FROM LookupItem WHERE Type = 'InspectionType' AND SysCode = 'AVO')
            LEFT JOIN ComponentInspection m21 ON m21.ComponentId = iw.ComponentId AND m21.M21Why = iw.WhyId AND iw.InspectionTypeId = (SELECT Id FROM LookupItem WHERE Type = 'InspectionType' AND SysCode = 'M21')
        WHERE avo.Id IS NULL AND m21.Id IS NULL
        GROUP BY iw.ComponentId
    ) r ON c.Id = r.ComponentId
LEFT JOIN ComponentInspection m21Repaired ON m21Repaired.Id = (
    SELECT ri.Id
    FROM ComponentInspection ri
        INNER JOIN Attempt att ON att.ComponentId = ri.ComponentId
            AND att.DatePerformed > ri.UtcDateTime
        INNER JOIN ComponentInspection rci ON rci.ComponentId = ri.ComponentId
            AND rci.UtcDateTime > ri.UtcDateTime
            AND rci.IsLeak = 0
        LEFT JOIN AvoInspection af ON af.ComponentId = ri.ComponentId
            AND af.Pass = 0
            AND af.Timestamp > rci.UtcDateTime
    WHERE ri.ComponentId = c.Id
        AND ri.IsLeak = 1
        AND af.Id IS NULL
    ORDER BY ri.UtcDateTime Desc
    LIMIT 1
)
LEFT JOIN AvoInspection avoRepaired ON avoRepaired.Id = (
    SELECT ri.Id
    FROM AvoInspection ri
        INNER JOIN Attempt att ON att.ComponentId = ri.ComponentId
            AND att.DatePerformed > ri.Timestamp
        LEFT JOIN AvoInspection rci ON rci.ComponentId = ri.ComponentId
            AND rci.Timestamp > ri.Timestamp
            AND rci.Pass = 1
        LEFT JOIN ComponentInspection mrci ON mrci.ComponentId = ri.ComponentId
            AND mrci.UtcDateTime > ri.Timestamp
            AND mrci.IsLeak = 0
        LEFT JOIN ComponentInspection lmrci ON lmrci.ComponentId = ri.ComponentId
            AND (
                (rci.Id IS NOT NULL AND lmrci.UtcDateTime > rci.Timestamp)
                OR (mrci.Id IS NOT NULL AND lmrci.UtcDateTime > mrci.UtcDateTime)
            )
            AND lmrci.IsLeak = 1
    WHERE ri.ComponentId = c.Id
        AND ri.Pass = 0
        AND (rci.Id IS NOT NULL OR mrci.Id IS NOT NULL)
        AND lmrci.Id IS NULL
    ORDER BY ri.Timestamp Desc
    LIMIT 1
)
LEFT JOIN ComponentInspection ci ON ci.Id = (
            SELECT ci2.Id
            FROM ComponentInspection ci2
            WHERE ci2.ComponentId = c.Id
            ORDER BY ci2.UtcDateTime desc
            LIMIT 1
        )
LEFT JOIN AvoInspection avo ON avo.Id = (
        SELECT avo2.Id
        FROM AvoInspection avo2
        WHERE avo2.ComponentId = c.Id
        ORDER BY avo2.Timestamp Desc
        LIMIT 1
    )
LEFT JOIN LookupItem lu ON c.LocationUnit_Val = lu.Id AND lu.Type = 'LocationUnit';";

        /// <summary>
        /// Leading columns of Component, in table order. Each entry holds the column name, its
        /// declared SQL type, and whether the column is written on insert and read back as a
        /// property. CreateTablesAsync emits them in this sequence and Get reads them by list
        /// index, so an entry can only be added or moved together with the table layout. Only
        /// IsEdited is marked false; it exists in the table but is set by the trigger.
        /// </summary>
        private readonly List<(string name, string sqlType, bool isSpecialColumn)> _specialColumns = new List<(string name, string sqlType, bool isSpecialColumn)>
        {
            ("Id", "varchar(36) primary key not null COLLATE NOCASE", true),
            ("IsEdited", "integer", false),
            ("IsNew", "integer", true),
            ("DateAdded", "datetime", true),
            ("Suggester", "varchar(36) COLLATE NOCASE", true),
            ("FixtagDone", "integer", true),
            ("FixtagDoneTime", "datetime", true),
            ("FixtagDoneTech", "varchar(36) COLLATE NOCASE", true),
            ("LastAVOPassed", "integer", true),
            ("LastM21Passed", "integer", true),
            ("LeakWorkOrder", "nvarchar", true),
            ("TriggerPpm", "float", true),
            ("ImageDocumentId", "varchar(36) COLLATE NOCASE", true),
            ("OGITourPathDocumentId", "varchar(36)", true),
            ("ProfileChangeReasonId", "varchar(36) COLLATE NOCASE", true),
            ("ComponentProfileStartDate", "datetime", true),
            ("ComponentProfileChangeEffectiveDate", "datetime", true),
            ("PendingComponentProfileChangeReasonId", "varchar(36) COLLATE NOCASE", true),
            ("PendingComponentProfileDate", "datetime", true),
            ("PendingComponentProfileId", "varchar(36) COLLATE NOCASE", true),
            ("TUSource", "nvarchar", true),
            ("TUDateAvailable", "datetime", true)
        };
        /// <summary>
        /// Property definitions cached by GetPropertyDefinitions. The field is null until the first
        /// call and is replaced whenever that method runs with useCache false. Each entry's Ordinal
        /// is the reader ordinal of its _Val column, and its _OVal column sits at Ordinal + 1.
        /// </summary>
        private List<PropertyDef> _definitions;


        /// <summary>
        /// These properties get columns even when ComponentDefinitionProperty does not list them.
        /// Their Type strings use the same vocabulary as the definition table, so they pass through
        /// GetSqlTypeFromPropertyType for DDL and through the Type switch in Get for reading. There
        /// "Guid" and "bool" get typed reads, while "string" and "decimal" use the raw-value
        /// branch.
        /// </summary>
        private readonly List<PropertyDef> _requiredPropertyDefs = new List<PropertyDef>()
        {
            new PropertyDef { Name = "LocationDescription", Type = "string" },
            new PropertyDef { Name = "RouteSequence", Type = "decimal" },
            new PropertyDef { Name = "DTM", Type = "bool" },
            new PropertyDef { Name = "ClosedVentSystem", Type = "bool" },
            new PropertyDef { Name = "NoDetectableEmissions", Type = "bool" },
            new PropertyDef { Name = "Stream", Type = "Guid" },
            new PropertyDef { Name = "Latitude", Type = "decimal"},
            new PropertyDef { Name = "Longitude", Type = "decimal" },
            new PropertyDef { Name = "Altitude", Type = "decimal"}
        };


        /// <summary>
        /// Only stores the connection; no table is touched until a method runs.
        /// </summary>
        internal ComponentDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Maps a property type name to the SQL type used for its _Val and _OVal columns. The match
        /// ignores case, so "Decimal" and "decimal" both give "float", and "guid[]" is stored as
        /// text in an nvarchar column. An unrecognized name throws, which stops AddMissingColumns
        /// or CreateTablesAsync before that column is created.
        /// </summary>
        private static string GetSqlTypeFromPropertyType(string propertyType)
        {
            switch (propertyType.ToLowerInvariant())
            {
                case "guid":
                    return "varchar(36) COLLATE NOCASE";
                case "guid[]":
                case "string":
                    return "nvarchar";
                case "decimal":
                    return "float";
                case "bool":
                case "boolean":
                case "integer":
                case "int":
                    return "integer";
                case "datetime":
                    return "datetime";
                default:
                    throw new Exception($"Unrecognized propertyType: {propertyType}");
            }
        }

        /// <summary>
        /// Reverse mapping, used by Get to give special columns a property Type. It is not an exact
        /// inverse: "integer" maps back to "bool" and nvarchar to "string", so int and guid[] types
        /// cannot be recovered from the SQL type. The comparison ignores case, so the mixed-case
        /// declarations in _specialColumns match these lower-case labels.
        /// </summary>
        private static string GetPropertyTypeFromSqlType(string sqlType)
        {
            switch (sqlType.ToLowerInvariant())
            {
                case "varchar(36) primary key not null collate nocase":
                case "varchar(36) primary key not null":
                case "varchar(36) collate nocase":
                case "varchar(36)":
                    return "guid";
                case "nvarchar":
                    return "string";
                case "float":
                    return "decimal";
                case "integer":
                    return "bool";
                case "datetime":
                    return "datetime";
                default:
                    throw new Exception($"Unrecognized sqlType: {sqlType}");
            }
        }


        /// <summary>
        /// Swaps one id for another wherever it is stored as a current property value. The first
        /// query finds Component columns ending in _Val whose declared type is varchar(36), and one
        /// UPDATE is generated for each of them. _OVal columns do not match the pattern, so
        /// original values keep the old id. Example: with guid columns A_Val and B_Val, the script
        /// holds two column updates followed by the suggestion update.
        /// </summary>
        public async Task ReplacePropertyValueIdAsync(Guid oldId, Guid newId)
        {
            await using var reconCommand = _connection.CreateCommand();
            // Lists Component's varchar(36) property value columns. In the LIKE pattern, '_' is
            // the escape character, so "__Val" matches a literal "_Val" suffix.
            reconCommand.CommandText =
                @"select sub.columnName from (
	select m.name as tableName, p.name as columnName, p.type as columnType
	from sqlite_master m
	left outer join pragma_table_info((m.name)) p on m.name != p.name
	where tableName = 'Component' and columnName like '%__Val' escape '_' and columnType = 'varchar(36)'
	) sub
order by sub.columnName";
            // The reader returns one row per matching column, sorted by column name, so the
            // generated statements come out in a stable order.
            await using var reader = await reconCommand.ExecuteReaderAsync();
            var sql = new StringBuilder();
            while (await reader.ReadAsync())
            {
                var columnName = reader.GetString(0);
                // Column names come from the schema and are bracket-quoted. Every statement in the
                // script uses the same two parameters, @newId and @oldId, which are bound once
                // below.
                sql.AppendLine($"update Component set [{columnName}] = @newId where [{columnName}] = @oldId;");
            }
            // The suggestion update is appended last, so it runs in the same command and
            // transaction as the column updates. It matches on SuggestedValue whatever the
            // suggestion's property name.
            sql.AppendLine("update ComponentPropertySuggestion set SuggestedValue = @newId where SuggestedValue = @oldId;");

            // The combined update runs inside one transaction, so the id is swapped in every
            // column and in the suggestions either fully or not at all.
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql.ToString();
            command.AddParameter("@newId", newId);
            command.AddParameter("@oldId", oldId);
            await command.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Returns the ids of components whose IsNew is 1, in the order SQLite yields them. Rows
        /// with IsNew NULL or 0 are excluded.
        /// </summary>
        public async Task<List<Guid>> GetNewIdsAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select Id from Component where IsNew = 1;";
            await using var reader = await command.ExecuteReaderAsync();
            var ids = new List<Guid>();
            while (await reader.ReadAsync())
            {
                ids.Add(reader.GetGuid(0));
            }

            return ids;
        }

        /// <summary>
        /// Builds one query from the definition names, adding a change test for each property to
        /// the IsNew test with OR. Example: with definitions Tag and Stream the command is "select
        /// Id from Component where IsNew = 1 or [Tag_Val] is not [Tag_OVal] or [Stream_Val] is not
        /// [Stream_OVal]". Only names listed in ComponentDefinitionProperty are compared, so a
        /// required property missing from that table is not checked.
        /// </summary>
        public async Task<List<Guid>> GetNewAndModifiedIdsAsync()
        {
            await using var reconCommand = _connection.CreateCommand();
            // Reads the raw definition names directly; the cached _definitions list is not used
            // here.
            reconCommand.CommandText = "select Name from ComponentDefinitionProperty;";
            await using var reconReader = await reconCommand.ExecuteReaderAsync();
            var sql = new StringBuilder();
            sql.AppendLine("select Id from Component where IsNew = 1");
            while (await reconReader.ReadAsync())
            {
                var name = reconReader.GetString(0);
                // A component counts as modified when any property's current value differs from
                // its original value. IS NOT treats NULL as a comparable value, so a value set
                // from or cleared to NULL is matched as well.
                sql.AppendLine($"or [{name}_Val] is not [{name}_OVal]");
            }
            
            await using var command = _connection.CreateCommand();
            command.CommandText = sql.ToString();
            await using var reader = await command.ExecuteReaderAsync();
            var ids = new List<Guid>();
            while (await reader.ReadAsync())
            {
                ids.Add(reader.GetGuid(0));
            }

            return ids;
        }

        /// <summary>
        /// Loads full components whose FixtagDone column is 1, through Get.
        /// </summary>
        public async Task<List<Component>> GetFixFagDoneAsync()
        {
            return await Get<Component>(@"select Id from Component where FixtagDone = 1");
        }

        /// <summary>
        /// Writes one Component row for each grouping key inside a single transaction, rolled back
        /// if any row fails. sqlCommand is placed verbatim before INTO, so only "INSERT" or
        /// "REPLACE" make sense.
        /// </summary>
        public async Task InsertByPropertyGroupingAsync(IEnumerable<IGrouping<Guid, ComponentProperty>> group, string sqlCommand = "INSERT")
        {
            // The connection is opened before the transaction starts, because BeginTransaction
            // requires an open connection.
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            try
            {
                await using var command = _connection.CreateCommand();
                {
                    // Keys are parameter names including the leading @. The case-insensitive
                    // comparer lets a property whose name differs in case from its definition
                    // still find its parameter.
                    var parameters = new Dictionary<string, SqliteParameter>(new CaseInsensitiveComparer());
                    // IsEdited is not special, so it is neither inserted nor bound; the
                    // mark_component_edited trigger sets it after each insert.
                    foreach (var columnName in _specialColumns.Where(c => c.isSpecialColumn).Select(c => "@" + c.name))
                    {
                        // One parameter per special column, named after the column. Each one is
                        // cleared to DBNull before every row below, so its starting value is never
                        // written.
                        parameters[columnName] = command.AddParameter(columnName, null);
                    }

                    var idParam = parameters["@Id"];
                    // Uses the cached definitions, so the statement covers only the columns known
                    // at the last load. A definition whose columns are missing from the table
                    // makes the statement fail.
                    var propertyDefs = await GetPropertyDefinitions(true);
                    // b collects the column list and c the VALUES list, in the same order. Example
                    // of the result: "REPLACE INTO Component ('Id', 'IsNew', ...,
                    // 'TUDateAvailable', 'Stream_Val', 'Stream_OVal') VALUES (@Id, @IsNew, ...,
                    // @TUDateAvailable, @Stream_Val, @Stream_OVal);".
                    var b = new StringBuilder();
                    b.Append(sqlCommand);
                    b.AppendLine(" INTO Component (");
                    b.Append(string.Join(", ", _specialColumns.Where(c => c.isSpecialColumn).Select(c => $"'{c.name}'")));
                    b.AppendLine(",");
                    var c = new StringBuilder();
                    c.AppendLine(") VALUES (");
                    c.Append(string.Join(", ", _specialColumns.Where(c => c.isSpecialColumn).Select(c => $"@{c.name}")));
                    c.AppendLine(",");
                    foreach (var defName in propertyDefs.Select(def => def.Name))
                    {
                        // Spaces in a property name are allowed in bracket-quoted column names but
                        // not in parameter names, so only the parameter uses underscores.
                        var pName = defName.Replace(' ', '_');
                        b.AppendLine($"'{defName}_Val', '{defName}_OVal',");
                        c.AppendLine($"@{pName}_Val, @{pName}_OVal,");
                        var val = $"@{pName}_Val";
                        var oVal = $"@{pName}_OVal";

                        // Parameters are created once and reused for every component; only their
                        // values change inside the loop below.
                        var valP = command.AddParameter(val);
                        var oValP = command.AddParameter(oVal);
                        // Dictionary.Add throws on a repeated key. Two definitions that map to one
                        // parameter name, such as "A B" and "A_B", or names that differ only in
                        // case, therefore fail here before any row is written, and the catch rolls
                        // back.
                        parameters.Add(val, valP);
                        parameters.Add(oVal, oValP);
                    }

                    // The command is enlisted before it runs, because Microsoft.Data.Sqlite
                    // refuses to execute a command on a connection with a pending transaction
                    // unless the command carries that transaction.
                    command.Transaction = transaction;
                    // Each builder ends with a trailing comma, which is trimmed before the two
                    // halves are joined and the closing parenthesis added.
                    command.CommandText = b.ToString().Trim().TrimEnd(',') + c.ToString().Trim().TrimEnd(',') + ");";
                    
                    // Each grouping becomes one row whose Id is grouping.Key. With REPLACE, an
                    // existing row with that Id is removed and rewritten, so columns the grouping
                    // does not supply end up NULL. An empty sequence writes nothing and commits an
                    // empty transaction.
                    foreach (var grouping in group)
                    {
                        // Every parameter is reset to NULL before each component, so columns for
                        // properties the component does not carry are written as NULL rather than
                        // keeping the previous component's values.
                        foreach (var param in parameters.Values)
                        {
                            param.Value = DBNull.Value;
                        }
                        // The Id is set after the reset loop, because that loop also cleared @Id.
                        idParam.Value = grouping.Key;
                        foreach (var property in grouping)
                        {
                            // Special columns have a single column and no _OVal, so they are
                            // matched by name first and bound directly.
                            if (_specialColumns.Select(c => c.name).Contains(property.Name, new CaseInsensitiveComparer()))
                            {
                                // The value is passed through AsDbNull before binding. A property
                                // named Id in the grouping overwrites the key bound just above.
                                parameters["@" + property.Name].Value = property.GetValue().AsDbNull();
                                continue;
                            }
                            // Non-special names are converted to the same parameter names built
                            // for the definitions; for example, "My Prop" becomes @My_Prop_Val and
                            // @My_Prop_OVal.
                            var pName = property.Name.Replace(' ', '_');
                            var val = $"@{pName}_Val";
                            var oVal = $"@{pName}_OVal";
                            // Properties without a matching definition have no parameter and are
                            // silently skipped.
                            if (parameters.TryGetValue(val, out var valParam))
                            {
                                valParam.Value = property.GetValue().AsDbNull();
                            }

                            if (parameters.TryGetValue(oVal, out var oValParam))
                            {
                                // The _OVal column receives the original value, which is what the
                                // trigger and GetNewAndModifiedIdsAsync compare the current value
                                // against.
                                oValParam.Value = property.GetOriginalValue().AsDbNull();
                            }
                        }

                        // There is one execution per component, all inside the shared transaction.
                        await command.ExecuteNonQueryAsync();
                    }
                }

                await transaction.CommitAsync();
            }
            catch
            {
                // Rolls back, then rethrows so the caller still sees the original exception.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Flattens the properties of all components and regroups them by property Id, which
        /// InsertByPropertyGroupingAsync uses as the row Id, so one grouping is one row. Plain
        /// INSERT makes an id that already exists fail the whole batch. Suggestions are written
        /// afterwards in their own transaction, so a failure there leaves the component rows
        /// committed.
        /// </summary>
        public async Task InsertAllAsync<TComponent>(ICollection<TComponent> components) where TComponent : IComponent
        {
            var grouping = components
                .SelectMany(c => c.ComponentProperties.Values)
                .GroupBy(p => p.Id);

            await InsertByPropertyGroupingAsync(grouping, "INSERT");

            // Suggestions is a map of lists, so it is flattened twice into a single list.
            var suggestions = components.SelectMany(c => c.Suggestions.Values).SelectMany(l => l).ToList();
            await InsertOrUpdateAllSuggestionsAsync(suggestions);
        }

        /// <summary>
        /// Writes all suggestions with REPLACE INTO, so a SuggestionId that already exists is
        /// overwritten rather than rejected. An empty list runs no statement and commits an empty
        /// transaction.
        /// </summary>
        public async Task InsertOrUpdateAllSuggestionsAsync(List<ComponentPropertySuggestion> suggestions)
        {
            await _connection.OpenAsync();
            // The transaction is disposed without being committed if any row fails, which discards
            // the rows written so far.
            var transaction = _connection.Connection.BeginTransaction();
            try
            {
                await using var command = _connection.CreateCommand();
                {
                    command.CommandText =
                        "REPLACE INTO ComponentPropertySuggestion (ComponentId, SuggestionId, Name, Type, LookupType, SuggestedValue, SuggesterId, SuggestedDate, Rejected, ApproverId, ApprovedDate, ChangeReasonId, IsNew, SuggestionEnteredById, ApprovalEnteredById) VALUES (@ComponentId, @SuggestionId, @Name, @Type, @LookupType, @SuggestedValue, @SuggesterId, @SuggestedDate, @Rejected, @ApproverId, @ApprovedDate, @ChangeReasonId, @IsNew, @SuggestionEnteredById, @ApprovalEnteredById);";
                    command.Transaction = transaction;
                    // The 15 parameters are created once, and their values are overwritten for
                    // every suggestion. All of them are assigned on each pass, so nothing carries
                    // over from the previous row.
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
                        lookupType.Value = s.LookupType.AsDbNull();
                        suggestedValue.Value = s.SuggestedValue.AsDbNull();
                        suggesterId.Value = s.SuggesterId;
                        suggestedDate.Value = s.SuggestedDate;
                        rejected.Value = s.Rejected.AsDbNull();
                        // The true argument to AsDbNull is passed only for the approval fields,
                        // which stay empty until a suggestion has been approved.
                        approverId.Value = s.ApproverId.AsDbNull(true);
                        approvedDate.Value = s.ApprovedDate.AsDbNull(true);
                        changeReasonId.Value = s.ChangeReasonId;
                        isNew.Value = s.IsNew;
                        suggestionEnteredById.Value = s.SuggestionEnteredById;
                        approvalEnteredById.Value = s.ApprovalEnteredById.AsDbNull(true);
                        await command.ExecuteNonQueryAsync();
                    }
                }

                transaction.Commit();
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        /// <summary>
        /// Returns a map from image document id to component id. Rows without an ImageDocumentId
        /// are filtered out in SQL.
        /// </summary>
        public async Task<Dictionary<Guid, Guid>> GetDocumentComponentMapAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select Id, ImageDocumentId from Component where ImageDocumentId is not null;";
            await using var reader = await command.ExecuteReaderAsync();
            var map = new Dictionary<Guid, Guid>();
            while (await reader.ReadAsync())
            {
                // The map is keyed by document id; two components sharing one ImageDocumentId make
                // Add throw.
                var key = reader.GetGuid(1);
                var value = reader.GetGuid(0);
                map.Add(key, value);
            }

            return map;
        }

        /// <summary>
        /// select * depends on the table's column order matching ComponentPropertySuggestionDdl,
        /// because the rows are read by ordinal.
        /// </summary>
        public async Task<List<ComponentPropertySuggestion>> GetAllSuggestionsAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from ComponentPropertySuggestion;";
            await using var reader = await command.ExecuteReaderAsync();
            return await SuggestionsFromDataReaderAsync(reader);
        }

        /// <summary>
        /// Reads every remaining row of the current result set, by ordinal in DDL column order. It
        /// serves both a plain query and the second result set of Get. Only LookupType,
        /// SuggestedValue, Rejected, ApproverId, ApprovedDate and ApprovalEnteredById use
        /// null-tolerant getters; the other columns are expected to hold values.
        /// </summary>
        private static async Task<List<ComponentPropertySuggestion>> SuggestionsFromDataReaderAsync(System.Data.Common.DbDataReader reader)
        {
            var suggestions = new List<ComponentPropertySuggestion>();
            while (await reader.ReadAsync())
            {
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
                    ApprovalEnteredById = reader.GetNullableGuid(14),
                };
                suggestions.Add(suggestion);
            }

            return suggestions;
        }

        /// <summary>
        /// Loads full components flagged as new. Get builds Component instances and casts them to
        /// IComponent.
        /// </summary>
        public Task<List<IComponent>> GetNewAsync()
        {
            return Get<IComponent>(@"select Id from Component where IsNew = 1");
        }

        /// <summary>
        /// Loads every component, with its suggestions, inspections and open reasons, through one
        /// Get call.
        /// </summary>
        public Task<List<IComponent>> GetAllAsync()
        {
            return Get<IComponent>(@"select Id from Component");
        }

        /// <summary>
        /// Exact match on Tag_Val. Several components can share a tag, so all matches are returned.
        /// </summary>
        public Task<List<Component>> GetByTagAsync(string tag)
        {
            return Get<Component>(@"select Id from Component where Tag_Val = @tag",
                new[] { ("@tag", (object)tag) });
        }

        /// <summary>
        /// REPLACE rewrites this component's whole row from its current properties. Its suggestions
        /// are then upserted in a second transaction.
        /// </summary>
        public async Task InsertOrUpdateAsync(Component component)
        {
            var grouping = component.ComponentProperties.Values
                .GroupBy(p => p.Id);

            await InsertByPropertyGroupingAsync(grouping, "REPLACE");

            var suggestions = component.Suggestions.Values.SelectMany(s => s).ToList();
            await InsertOrUpdateAllSuggestionsAsync(suggestions);
        }

        /// <summary>
        /// The input is materialized once, so the property pass and the suggestion pass see the
        /// same component objects.
        /// </summary>
        public async Task InsertOrUpdateAsync(IEnumerable<Component> components)
        {
            var componentsList = components.ToList();
            var grouping = componentsList
                .SelectMany(c => c.ComponentProperties.Values)
                .GroupBy(p => p.Id);

            await InsertByPropertyGroupingAsync(grouping, "REPLACE");

            var suggestions = componentsList.SelectMany(c => c.Suggestions.Values).SelectMany(l => l).ToList();
            await InsertOrUpdateAllSuggestionsAsync(suggestions);
        }

        /// <summary>
        /// Writes one suggestion with REPLACE INTO, outside any explicit transaction. Values go
        /// straight to AddParameter without AsDbNull.
        /// </summary>
        public async Task InsertOrUpdateSuggestionAsync(ComponentPropertySuggestion suggestion)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText =
                    "REPLACE INTO ComponentPropertySuggestion (ComponentId, SuggestionId, Name, Type, LookupType, SuggestedValue, SuggesterId, SuggestedDate, Rejected, ApproverId, ApprovedDate, ChangeReasonId, IsNew, SuggestionEnteredById, ApprovalEnteredById) VALUES (@ComponentId, @SuggestionId, @Name, @Type, @LookupType, @SuggestedValue, @SuggesterId, @SuggestedDate, @Rejected, @ApproverId, @ApprovedDate, @ChangeReasonId, @IsNew, @SuggestionEnteredById, @ApprovalEnteredById);";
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

        /// <summary>
        /// Returns Tag_Val for every component, read with GetString.
        /// </summary>
        public async Task<List<string>> GetAllTagsAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select Tag_Val from Component;";
            await using var reader = await command.ExecuteReaderAsync();
            var results = new List<string>();
            while (await reader.ReadAsync())
            {
                results.Add(reader.GetString(0));
            }

            return results;
        }

        /// <summary>
        /// Each flag set in scopes runs its own query with the same criteria, and results are
        /// appended in the order Properties, AllSuggestions, LastSuggestion. Within a scope all
        /// criteria must hold; across scopes the results are combined. With no criteria, a scope's
        /// query has only "where 1 = 1" and returns every component it covers. Example: Properties
        /// plus LastSuggestion with Tag StartsWith "P-" returns components whose Tag_Val starts
        /// with "P-", plus those whose latest Tag suggestion does.
        /// </summary>
        public async Task<List<Component>> SearchAsync(SearchScopes scopes, params SearchCriteria[] searchCriteria)
        {
            var result = new List<Component>();
            var scopeCount = 0;
            if (scopes.HasFlag(SearchScopes.Properties))
            {
                var component = await SearchPropertiesAsync(searchCriteria);
                result.AddRange(component);
                scopeCount++;
            }
            if (scopes.HasFlag(SearchScopes.AllSuggestions))
            {
                var idSql = "select ComponentId as [Id] from ComponentPropertySuggestion";
                var suggestions = await SearchSuggestionsAsync(idSql, searchCriteria);
                result.AddRange(suggestions);
                scopeCount++;
            }
            if (scopes.HasFlag(SearchScopes.LastSuggestion))
            {
                // Groups rows per component and case-insensitive property name so that only the
                // row with the latest SuggestedDate is considered.
                var idSql = "select ComponentId as [Id] from (select *, max(SuggestedDate) from ComponentPropertySuggestion group by ComponentId, Name COLLATE NOCASE)";
                var suggestions = await SearchSuggestionsAsync(idSql, searchCriteria);
                result.AddRange(suggestions);
                scopeCount++;
            }

            // Results from several scopes may hold the same component more than once, so they are
            // de-duplicated by ComponentId. A single scope is returned as is.
            return scopeCount <= 1 ? result : result.Distinct(c => c.ComponentId).ToList();
        }

        /// <summary>
        /// Runs the same script as Delete, but builds the parameter with CreateParameter instead of
        /// the AddParameter helper.
        /// </summary>
        public async Task DeleteAsync(Component component)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = DeleteComponentSql;
            var param = command.CreateParameter();
            param.ParameterName = "@componentId";
            param.Value = component.ComponentId;
            command.Parameters.Add(param);

            await command.ExecuteNonQueryAsync();
        }

        private Task<List<Component>> SearchSuggestionsAsync(string baseSql, SearchCriteria[] searchCriteria)
        {
            var sql = new StringBuilder();
            sql.Append(baseSql);
            // "where 1 = 1" lets every criterion be appended uniformly with a leading "and".
            sql.AppendLine(" where 1 = 1");
            var i = 0;
            var parameters = new List<(string key, object value)>();
            foreach (var sc in searchCriteria)
            {
                sql.Append($"and (Name = @np{i} COLLATE NOCASE and SuggestedValue ");
                parameters.Add((key: $"@np{i}", value: sc.Property));
                switch (sc.MatchType)
                {
                    case MatchType.Exact:
                        sql.Append($"= @vp{i}");
                        parameters.Add((key: $"@vp{i}", value: sc.Value));
                        break;
                    case MatchType.Contains:
                        sql.Append($"like @vp{i} escape '_'");
                        parameters.Add((key: $"@vp{i}", value: $"%{SimpleSanitize(sc.Value)}%"));
                        break;
                    case MatchType.StartsWith:
                        sql.Append($"like @vp{i} escape '_'");
                        parameters.Add((key: $"@vp{i}", value: $"{SimpleSanitize(sc.Value)}%"));
                        break;
                    case MatchType.EndsWith:
                        sql.Append($"like @vp{i} escape '_'");
                        parameters.Add((key: $"@vp{i}", value: $"%{SimpleSanitize(sc.Value)}"));
                        break;
                    // An unknown MatchType throws while the SQL is still being built, so no query
                    // runs.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(searchCriteria),
                            $"Search criteria has an unknown MatchType: {sc.MatchType}");
                }

                sql.AppendLine(sc.CaseInsensitive ? " COLLATE NOCASE)" : ")");
                i++;
            }
            return Get<Component>(sql.ToString(), parameters);
        }

        /// <summary>
        /// Replace is called on the value, so a null Value throws for the three LIKE match types,
        /// while Exact binds it unchanged. Because quotes are removed, a search for "O'Brien" looks
        /// for "OBrien".
        /// </summary>
        private static string SimpleSanitize(string likeString)
        {
            // '_' is the LIKE escape character in these queries, so a literal '_' becomes "__" and
            // a literal '%' becomes "_%". Example: "50%_a" becomes "50_%__a". Single quotes are
            // removed.
            return likeString.Replace("'", string.Empty).Replace("_", "__").Replace("%", "_%");
        }

        private Task<List<Component>> SearchPropertiesAsync(SearchCriteria[] searchCriteria)
        {
            var sql = new StringBuilder();
            sql.AppendLine("SELECT Id FROM Component WHERE 1 = 1");
            var i = 0;
            var parameters = new List<(string key, object value)>();
            foreach (var sc in searchCriteria)
            {
                // The property name goes into a bracket-quoted identifier, so ']' is doubled. A
                // null Property gives the column "_Val".
                sql.Append($"and [{sc.Property?.Replace("]", "]]")}_Val] ");
                switch (sc.MatchType)
                {
                    case MatchType.Exact:
                        sql.Append($"= @vp{i}");
                        parameters.Add((key: $"@vp{i}", value: sc.Value));
                        break;
                    case MatchType.Contains:
                        sql.Append($"like @vp{i} escape '_'");
                        parameters.Add((key: $"@vp{i}", value: $"%{SimpleSanitize(sc.Value)}%"));
                        break;
                    case MatchType.StartsWith:
                        sql.Append($"like @vp{i} escape '_'");
                        parameters.Add((key: $"@vp{i}", value: $"{SimpleSanitize(sc.Value)}%"));
                        break;
                    case MatchType.EndsWith:
                        sql.Append($"like @vp{i} escape '_'");
                        parameters.Add((key: $"@vp{i}", value: $"%{SimpleSanitize(sc.Value)}"));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(searchCriteria),
                            $"Search criteria has an unknown MatchType: {sc.MatchType}");
                }

                if (sc.CaseInsensitive)
                {
                    sql.AppendLine(" COLLATE NOCASE");
                }
                else
                {
                    sql.AppendLine();
                }
                i++;
            }

            return Get<Component>(sql.ToString(), parameters);
        }

        /// <summary>
        /// Synchronous counterpart of DeleteAsync, using the same script.
        /// </summary>
        public void Delete(Component component)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = DeleteComponentSql;
            command.AddParameter("@componentId", component.ComponentId);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes every suggestion of one component for one property name. Name has no collation
        /// in the DDL, so this match is case-sensitive, while ComponentId is declared NOCASE.
        /// </summary>
        public void RemoveMatchingSuggestions(Guid componentId, string name)
        {
            using var command = _connection.CreateCommand();
            command.CommandText =
                @"DELETE FROM ComponentPropertySuggestion WHERE ComponentId = @componentId and Name = @name;";
            command.AddParameter("@componentId", componentId);
            command.AddParameter("@name", name);
            command.ExecuteNonQuery();
        }

        public Task<List<Component>> GetForToursAsync(IEnumerable<Guid> tourIds)
        {
            var i = 0;
            // Each tour id gets its own numbered parameter (@tid_0, @tid_1, ...). With no ids the
            // IN list is empty and no rows match.
            var tours = tourIds.Select(id => ($"@tid_{i++}", (object)id)).ToList();
            var tourP = string.Join(", ", tours.Select(t => t.Item1));

            // DISTINCT stops a component that belongs to several tours from appearing once per
            // tour, which would repeat its id when Get adds it to its dictionary.
            return Get<Component>("SELECT DISTINCT ComponentId as [Id] FROM ComponentTourMap WHERE TourId IN (" + tourP + ")",
                tours);
        }

        /// <summary>
        /// Header version of GetForToursAsync: it builds the same id query and passes it to
        /// GetHeadersAsync.
        /// </summary>
        public async Task<List<ComponentHeader>> GetLiteForToursAsync(IEnumerable<Guid> tourIds)
        {
            var i = 0;
            // ToList fixes the generated names once. The lambda increments i, so enumerating the
            // sequence again would number the parameters differently from the names already joined
            // into the SQL.
            var tours = tourIds.Select(id => ($"@tid_{i++}", (object)id)).ToList();
            var tourP = string.Join(", ", tours.Select(t => t.Item1));
            return await GetHeadersAsync("SELECT DISTINCT ComponentId as [Id] FROM ComponentTourMap WHERE TourId IN (" + tourP + ")",
                tours);
        }

        /// <summary>
        /// Synchronous version of GetLiteForToursAsync, built on GetHeaders.
        /// </summary>
        public List<ComponentHeader> GetLiteForTours(IEnumerable<Guid> tourIds)
        {
            var i = 0;
            var tours = tourIds.Select(id => ($"@tid_{i++}", (object)id)).ToList();
            var tourP = string.Join(", ", tours.Select(t => t.Item1));
            return GetHeaders("SELECT DISTINCT ComponentId as [Id] FROM ComponentTourMap WHERE TourId IN (" + tourP + ")",
                tours);
        }

        /// <summary>
        /// Returns the first header matching both tag and location unit, or null when none matches.
        /// </summary>
        public ComponentHeader GetLite(string tag, Guid locationUnitId)
        {
            return GetHeaders(@"SELECT Id FROM Component WHERE Tag_Val = @tag AND LocationUnit_Val = @locationUnitId",
                new[] {
                    ("@tag", (object)tag),
                    ("@locationUnitId", locationUnitId)
                }).FirstOrDefault();
        }

        /// <summary>
        /// Full-component version of GetLite: the first match on tag and location unit, or null.
        /// </summary>
        public async Task<Component> GetAsync(string tag, Guid locationUnitId)
        {
            return (await Get<Component>(@"SELECT Id FROM Component WHERE Tag_Val = @tag AND LocationUnit_Val = @locationUnitId",
                new[] {
                    ("@tag", (object)tag),
                    ("@locationUnitId", locationUnitId)
                })).FirstOrDefault();
        }

        /// <summary>
        /// Returns null when no component has this id.
        /// </summary>
        public async Task<Component> GetAsync(Guid componentId)
        {
            return (await Get<Component>(@"select Id from Component where Id = @componentId", new[] { ("@componentId", (object)componentId) })).FirstOrDefault();
        }

        /// <summary>
        /// Returns the tags of all components in one location unit, read with GetString.
        /// </summary>
        public async Task<List<string>> GetTagsAsync(Guid locationUnitId)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "SELECT Tag_Val FROM Component WHERE LocationUnit_Val = @locationUnitId;";
            command.AddParameter("@locationUnitId", locationUnitId);
            await using var reader = await command.ExecuteReaderAsync();
            var results = new List<string>();
            while (await reader.ReadAsync())
            {
                results.Add(reader.GetString(0));
            }

            return results;
        }

        /// <summary>
        /// Returns headers for every component, synchronously.
        /// </summary>
        public List<ComponentHeader> GetAllLite()
        {
            return GetHeaders("SELECT Id FROM Component");
        }

        /// <summary>
        /// Numbered tour parameters are added before CommandText is set; their order does not
        /// matter, because SQLite binds them by name. With an empty tourIds the IN list is empty,
        /// no row matches, and the method returns true.
        /// </summary>
        public bool IsTourComplete(Guid componentId, List<Guid> tourIds)
        {
            using var command = _connection.CreateCommand();
            var i = 0;
            var ids = new List<string>();
            foreach (var id in tourIds)
            {
                var key = $"@tid_{i++}";
                ids.Add(key);
                command.AddParameter(key, id);
            }

            // A reason counts as handled when it is AVO-typed and an AVO inspection with the same
            // WhyId exists, or M21-typed and an M21 inspection with a matching M21Why exists. A
            // reason of any other type joins neither table and stays open.
            command.CommandText = @"select iw.WhyId
from InspectionWhy iw
left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'AVO')
left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
where iw.ComponentId = @componentId and iw.TourId in (" + string.Join(", ", ids) + ") and avo.Id is null and m21.Id is null";
            command.AddParameter("@componentId", componentId);

            using var reader = command.ExecuteReader();
            // The tour is complete for this component when no reason on the given tours is left
            // without a matching inspection.
            return !reader.Read();
        }

        /// <summary>
        /// Runs two queries built around the same id query: one for the tour map rows and one for
        /// the HeaderSql rows. The tour map is read fully first into a dictionary from component id
        /// to tour ids; then each header row is mapped by ordinal and given its tour list.
        /// </summary>
        private async Task<List<ComponentHeader>> GetHeadersAsync(string sql,
            IEnumerable<(string key, object value)> additionalParameters = null)
        {
            // The tour map query reuses the same id subquery, so it is given the same parameters
            // as the header command.
            await using var tourMapCommand = _connection.CreateCommand();
            tourMapCommand.CommandText = "SELECT " +
                                         "c.Id, " +
                                         "c.ComponentId, " +
                                         "c.TourId " +
                                         "FROM ComponentTourMap c " +
                                         $"INNER JOIN ({sql}) sub ON c.ComponentId = sub.Id;";
            await using var command = _connection.CreateCommand();
            // HeaderSql is a format string whose only placeholder is {0}, so sql must not contain
            // braces.
            command.CommandText = GetHeaderSql(sql);
            if (additionalParameters != null)
            {
                foreach (var (parameter, value) in additionalParameters)
                {
                    tourMapCommand.AddParameter(parameter, value);
                    command.AddParameter(parameter, value);
                }
            }

            await using var tourMapReader = await tourMapCommand.ExecuteReaderAsync();
            var componentTourMaps = new List<ComponentTourMap>();
            while (await tourMapReader.ReadAsync())
            {
                componentTourMaps.Add(new ComponentTourMap
                {
                    Id = tourMapReader.GetGuid(0),
                    ComponentId = tourMapReader.GetGuid(1),
                    TourId = tourMapReader.GetGuid(2)
                });
            }

            // Components without tour map rows get no entry here, so their TourIds keep
            // ComponentHeader's default.
            Dictionary<Guid, List<Guid>> componentTourMapDictionary = componentTourMaps
                .GroupBy(ctm => ctm.ComponentId)
                .ToDictionary(k => k.Key, v => v.Select(ctm => ctm.TourId).ToList());

            await using var reader = await command.ExecuteReaderAsync();
            var results = new List<ComponentHeader>();
            while (await reader.ReadAsync())
            {
                // Ordinals follow the HeaderSql select list: 0 is Id, 1 Tag, 2 IsNew, 3 to 11 the
                // location unit, 12 to 18 the property columns and IsEdited, and 19 to 23 the
                // computed flags. IsMonitored, IsRepaired and IsLeaking come from CASE expressions
                // that yield 0 or 1, so they use the non-nullable getter; the two Last flags can
                // be NULL.
                var header = new ComponentHeader
                {
                    Id = reader.GetGuid(0),
                    Tag = reader.GetString(1),
                    IsNew = reader.GetBooleanOrDefault(2),
                    LocationDescription = reader.GetStringOrDefault(12),
                    RouteSequence = reader.GetDecimalOrDefault(13),
                    Dtm = reader.GetBooleanOrDefault(14),
                    Cvs = reader.GetBooleanOrDefault(15),
                    Nde = reader.GetBooleanOrDefault(16),
                    StreamId = reader.GetGuidOrDefault(17),
                    IsEdited = reader.GetBooleanOrDefault(18),
                    IsMonitored = reader.GetBoolean(19),
                    IsRepaired = reader.GetBoolean(20),
                    IsLeaking = reader.GetBoolean(21),
                    LastM21Passed = reader.GetNullableBoolean(22),
                    LastAvoPassed = reader.GetNullableBoolean(23),
                };
                // The location unit columns are NULL when the left join finds no LocationUnit
                // lookup row, so LocationUnit is only set when a match exists.
                if (!reader.IsDBNull(3))
                {
                    header.LocationUnit = new LookupItem
                    {
                        Id = reader.GetGuid(3),
                        SysCode = reader.GetString(4),
                        Code = reader.GetString(5),
                        Description = reader.GetString(6),
                        Rank = reader.GetInt32(7),
                        Type = reader.GetString(8),
                        ParentId = reader.GetNullableGuid(9),
                        IsDeleted = reader.GetBoolean(10),
                        IsNew = reader.GetBoolean(11)
                    };
                }

                if (componentTourMapDictionary.TryGetValue(header.Id, out var tourIds))
                {
                    header.TourIds = tourIds;
                }

                results.Add(header);
            }

            return results;
        }

        /// <summary>
        /// Synchronous twin of GetHeadersAsync, with the same two queries, ordinals and tour
        /// mapping. A change to one needs the same change in the other.
        /// </summary>
        private List<ComponentHeader> GetHeaders(string sql,
            IEnumerable<(string key, object value)> additionalParameters = null)
        {
            using var tourMapCommand = _connection.CreateCommand();
            tourMapCommand.CommandText = "SELECT " +
                                         "c.Id, " +
                                         "c.ComponentId, " +
                                         "c.TourId " +
                                         "FROM ComponentTourMap c " +
                                         $"INNER JOIN ({sql}) sub ON c.ComponentId = sub.Id;";
            using var command = _connection.CreateCommand();
            command.CommandText = GetHeaderSql(sql);
            if (additionalParameters != null)
            {
                foreach (var (parameter, value) in additionalParameters)
                {
                    tourMapCommand.AddParameter(parameter, value);
                    command.AddParameter(parameter, value);
                }
            }

            using var tourMapReader = tourMapCommand.ExecuteReader();
            var componentTourMaps = new List<ComponentTourMap>();
            while (tourMapReader.Read())
            {
                componentTourMaps.Add(new ComponentTourMap
                {
                    Id = tourMapReader.GetGuid(0),
                    ComponentId = tourMapReader.GetGuid(1),
                    TourId = tourMapReader.GetGuid(2)
                });
            }

            var componentTourMapDictionary = componentTourMaps
                .GroupBy(ctm => ctm.ComponentId)
                .ToDictionary(k => k.Key, v => v.Select(ctm => ctm.TourId).ToList());

            using var reader = command.ExecuteReader();
            var results = new List<ComponentHeader>();
            while (reader.Read())
            {
                var header = new ComponentHeader
                {
                    Id = reader.GetGuid(0),
                    Tag = reader.GetString(1),
                    IsNew = reader.GetBooleanOrDefault(2),
                    LocationDescription = reader.GetStringOrDefault(12),
                    RouteSequence = reader.GetDecimalOrDefault(13),
                    Dtm = reader.GetBooleanOrDefault(14),
                    Cvs = reader.GetBooleanOrDefault(15),
                    Nde = reader.GetBooleanOrDefault(16),
                    StreamId = reader.GetGuidOrDefault(17),
                    IsEdited = reader.GetBooleanOrDefault(18),
                    IsMonitored = reader.GetBoolean(19),
                    IsRepaired = reader.GetBoolean(20),
                    IsLeaking = reader.GetBoolean(21),
                    LastM21Passed = reader.GetNullableBoolean(22),
                    LastAvoPassed = reader.GetNullableBoolean(23),
                };
                if (!reader.IsDBNull(3))
                {
                    header.LocationUnit = new LookupItem
                    {
                        Id = reader.GetGuid(3),
                        SysCode = reader.GetString(4),
                        Code = reader.GetString(5),
                        Description = reader.GetString(6),
                        Rank = reader.GetInt32(7),
                        Type = reader.GetString(8),
                        ParentId = reader.GetNullableGuid(9),
                        IsDeleted = reader.GetBoolean(10),
                        IsNew = reader.GetBoolean(11)
                    };
                }
                
                if (componentTourMapDictionary.TryGetValue(header.Id, out var tourIds))
                {
                    header.TourIds = tourIds;
                }

                results.Add(header);
            }

            return results;
        }
        
        private async Task<List<TComponent>> Get<TComponent>(string sql,
            ICollection<(string key, object value)> additionalParameters = null) where TComponent : IComponent
        {
            // Definitions come from the cache, so their ordinals must still describe the table.
            // They are reread only by CreateTablesAsync or by GetPropertyDefinitions(false).
            var propertyDefs = await GetPropertyDefinitions(true);
            await using var command = _connection.CreateCommand();
            // One command returns five result sets in this order: components, suggestions, AVO
            // inspections, M21 inspections and still-open inspection reasons. The reads below must
            // follow the same order. The id query is embedded five times, so its parameters are
            // bound once and shared.
            command.CommandText = @"select c.* from Component c inner join (" + sql + @") sub on c.Id = sub.Id;
select c.* from ComponentPropertySuggestion c inner join (" + sql + ") sub on c.ComponentId = sub.Id order by SuggestedDate asc;" + @"
select i.* from AvoInspection i inner join (" + sql + @") sub on i.ComponentId = sub.Id;
select i.* from ComponentInspection i inner join (" + sql + @") sub on i.ComponentId = sub.Id;
select iw.ComponentId, iw.TourId, iw.InspectionTypeId, iw.WhyId
from InspectionWhy iw
inner join (" + sql + @") sub on iw.ComponentId = sub.Id
left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'AVO')
left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
where avo.Id is null and m21.Id is null;";
            // SQLite binds parameters by name, so one binding serves every embedded copy of the id
            // query.
            if (additionalParameters != null)
            {
                foreach (var (parameter, value) in additionalParameters)
                {
                    command.AddParameter(parameter, value);
                }
            }

            await using var reader = await command.ExecuteReaderAsync();
            var result = new List<TComponent>();
            var componentDictionary = new Dictionary<Guid, TComponent>();
            // The first result set is c.*, so reader ordinals are the table's column positions:
            // the special columns first, then the _Val/_OVal pairs at the ordinals stored in the
            // definitions.
            while (await reader.ReadAsync())
            {
                var id = reader.GetGuid(0);
                // A Component is created every time, and the casts through object to TComponent
                // succeed only when TComponent is Component or a type it derives from or
                // implements, such as IComponent.
                var component = new Component();
                // The loop index x doubles as the reader ordinal, so this only holds while
                // _specialColumns lists the table's leading columns in their physical order,
                // including the non-special IsEdited at ordinal 1.
                for (var x = 0; x < _specialColumns.Count; x++)
                {
                    var c = _specialColumns[x];
                    var name = c.name;
                    var type = c.sqlType;
                    var isSpecial = c.isSpecialColumn;
                    // IsEdited is skipped here, so it never becomes a component property; only
                    // headers expose it.
                    if (!isSpecial)
                    {
                        continue;
                    }

                    // A component that is not new gets no IsNew property at all rather than a
                    // "False" one; callers must treat a missing IsNew as false.
                    if (name == "IsNew"
                        && !reader.GetBooleanOrDefault(x))
                    {
                        continue;
                    }

                    // The type strings are matched case-sensitively against the exact sqlType text
                    // in _specialColumns; a column declared with COLLATE NOCASE falls through to
                    // the default branch and is read as a raw value.
                    switch (type)
                    {
                        // Example: FixtagDone stored as 1 gives Value "True" and Type "bool",
                        // while NULL gives a null Value. IsNew reaches this case only when it is
                        // true.
                        case "integer":
                            component.ComponentProperties.Add(name,
                                new ComponentProperty
                                {
                                    PropertyId = Guid.NewGuid(),
                                    Id = id,
                                    Name = name,
                                    Type = GetPropertyTypeFromSqlType(type),
                                    Value = reader.GetNullableBoolean(x)?.ToString()
                                });
                            break;
                        // Only OGITourPathDocumentId is declared with exactly this type, so it is
                        // the one special column read as a Guid here.
                        case "varchar(36)":
                            component.ComponentProperties.Add(name,
                                new ComponentProperty
                                {
                                    PropertyId = Guid.NewGuid(),
                                    Id = id,
                                    Name = name,
                                    Type = GetPropertyTypeFromSqlType(type),
                                    Value = reader.GetNullableGuid(x)?.ToString()
                                });
                            break;
                        // Id, datetime, float, nvarchar and NOCASE id columns all land here,
                        // stored as the string form of whatever SQLite returns. For Id and
                        // Suggester the Type label becomes "guid".
                        default:
                            component.ComponentProperties.Add(name,
                                new ComponentProperty
                                {
                                    PropertyId = Guid.NewGuid(),
                                    Id = id,
                                    Name = name,
                                    Type = GetPropertyTypeFromSqlType(type),
                                    Value = reader.GetValueOrDefault(x)?.ToString()
                                });
                            break;
                    }
                }

                // Each definition adds one property holding both its current value (_Val at
                // def.Ordinal) and its original value (_OVal at def.Ordinal + 1). def.Type is
                // matched case-sensitively: "bool", "Guid" and "guid" get typed reads, and any
                // other spelling, such as "Boolean" or "Decimal", goes to the raw-value branch.
                foreach (var def in propertyDefs)
                {
                    switch (def.Type)
                    {
                        // Values are read with GetBooleanOrDefault and formatted with ToString, so
                        // a stored 1 or 0 becomes "True" or "False".
                        case "bool":
                            component.ComponentProperties.Add(def.Name,
                                new ComponentProperty
                                {
                                    PropertyId = Guid.NewGuid(),
                                    Id = id,
                                    Name = def.Name,
                                    Type = def.Type,
                                    OriginalValue = reader.GetBooleanOrDefault(def.Ordinal + 1).ToString(),
                                    Value = reader.GetBooleanOrDefault(def.Ordinal).ToString(),
                                });
                            break;
                        case "Guid":
                        case "guid":
                            component.ComponentProperties.Add(def.Name,
                                new ComponentProperty
                                {
                                    PropertyId = Guid.NewGuid(),
                                    Id = id,
                                    Name = def.Name,
                                    Type = def.Type,
                                    OriginalValue = reader.GetNullableGuid(def.Ordinal + 1)?.ToString(),
                                    Value = reader.GetNullableGuid(def.Ordinal)?.ToString(),
                                });
                            break;
                        default:
                            component.ComponentProperties.Add(def.Name,
                                new ComponentProperty
                                {
                                    PropertyId = Guid.NewGuid(),
                                    Id = id,
                                    Name = def.Name,
                                    Type = def.Type,
                                    OriginalValue = reader.GetValueOrDefault(def.Ordinal + 1)?.ToString(),
                                    Value = reader.GetValueOrDefault(def.Ordinal)?.ToString(),
                                });
                            break;
                    }
                }

                // The id must be unique in the id query; a duplicate id throws here because
                // Dictionary.Add rejects repeated keys.
                componentDictionary.Add(id, (TComponent) (object) component);
                result.Add((TComponent) (object) component);
            }

            // Advancing is required even when no components matched, otherwise the suggestion
            // reader would be reading the component result set.
            await reader.NextResultAsync();

            // Suggestions arrive in ascending SuggestedDate order, because the second query sorts
            // them, and are passed to AddOrReplaceSuggestion in that order.
            var suggestions = await SuggestionsFromDataReaderAsync(reader);
            foreach (var suggestion in suggestions)
            {
                if (componentDictionary.TryGetValue(suggestion.ComponentId, out var component))
                {
                    component.AddOrReplaceSuggestion(suggestion);
                }
            }

            await reader.NextResultAsync();
            // Each matching component's AVOInspections list is replaced by its group. Components
            // with no AVO rows keep whatever the Component constructor set.
            var avoGroups = await GetAvoInspections(reader);
            foreach (var avo in avoGroups)
            {
                if (componentDictionary.TryGetValue(avo.Key, out var component))
                {
                    (component as Component).AVOInspections = avo.ToList();
                }
            }

            await reader.NextResultAsync();
            var m21Groups = await GetInspections(reader);
            foreach (var m21 in m21Groups)
            {
                if (componentDictionary.TryGetValue(m21.Key, out var component))
                {
                    (component as Component).ComponentInspections = m21.ToList();
                }
            }

            await reader.NextResultAsync();

            // The last result set holds only reasons with no matching inspection, so
            // InspectionWhys lists what is still open for each component.
            var whyGroups = await GetRemainingInspectionWhys(reader);
            foreach (var why in whyGroups)
            {
                if (componentDictionary.TryGetValue(why.Key, out var component))
                {
                    (component as Component).InspectionWhys = why.ToList();
                }
            }

            return result;
        }
        /// <summary>
        /// Parsing is delegated to InspectionDataAccessor, which reads the current result set.
        /// Grouping by ComponentId lets Get assign each component's list with a single lookup.
        /// </summary>
        private async Task<IEnumerable<IGrouping<Guid, AVOInspection>>> GetAvoInspections(SqliteDataReader reader)
        {
            var avoEvents = (await InspectionDataAccessor.AvoFromDataReaderAsync(reader));
            return avoEvents.GroupBy(g => g.ComponentId);
        }

        /// <summary>
        /// Same pattern as GetAvoInspections, for the fourth result set of M21 inspections.
        /// </summary>
        private async Task<IEnumerable<IGrouping<Guid, ComponentInspection>>> GetInspections(SqliteDataReader reader)
        {
            var m21Events = (await InspectionDataAccessor.M21FromDataReaderAsync(reader));
            return m21Events.GroupBy(g => g.ComponentId);
        }

        /// <summary>
        /// Reads the four columns of Get's last select in their order (component, tour, inspection
        /// type, reason) and groups them by component.
        /// </summary>
        private static async Task<IEnumerable<IGrouping<Guid, InspectionWhy>>> GetRemainingInspectionWhys(
            SqliteDataReader reader)
        {
            var whys = new List<InspectionWhy>();
            while (await reader.ReadAsync())
            {
                var why = new InspectionWhy
                {
                    ComponentId = reader.GetGuid(0),
                    TourId = reader.GetGuid(1),
                    InspectionTypeId = reader.GetGuid(2),
                    WhyId = reader.GetGuid(3),
                };
                whys.Add(why);
            }

            return whys.GroupBy(g => g.ComponentId);
        }

        /// <summary>
        /// Example: GetHeaderSql("SELECT Id FROM Component") places that query inside "INNER JOIN
        /// (...) sub ON c.Id = sub.Id" in HeaderSql.
        /// </summary>
        private static string GetHeaderSql(string sql)
        {
            return string.Format(HeaderSql, sql);
        }
        
        private async Task<List<PropertyDef>> GetPropertyDefinitions(bool useCache)
        {
            if (_definitions == null || !useCache)
            {
                var existingColumns = new Dictionary<string, int>(new CaseInsensitiveComparer());
                {
                    await using var existsCommand = _connection.CreateCommand();
                    existsCommand.CommandText =
                        "select count(*) from sqlite_master where type = 'table' and name = 'Component';";
                    // count(*) comes back as a long, hence the cast. Without a Component table,
                    // every definition gets a predicted ordinal.
                    if ((long) await existsCommand.ExecuteScalarAsync() != 0)
                    {
                        await using var columnCommand = _connection.CreateCommand();
                        columnCommand.CommandText = "PRAGMA table_info(Component);";
                        await using var columnReader = await columnCommand.ExecuteReaderAsync();

                        while (await columnReader.ReadAsync())
                        {
                            var name = columnReader.GetString(1);
                            var ordinal = columnReader.GetInt32(0);
                            existingColumns.Add(name, ordinal);
                        }
                    }
                    // When the table exists, new columns get ordinals counted on from the highest
                    // existing ordinal; when it does not, they start right after the special
                    // columns. These predicted ordinals are only correct for columns not yet
                    // created, so CreateTablesAsync re-reads definitions after adding columns.
                    var newColumnOrdinal = existingColumns.Any() ? existingColumns.Values.Max() : _specialColumns.Count;

                    await using var command = _connection.CreateCommand();
                    command.CommandText = "select Name, Type from ComponentDefinitionProperty;";
                    await using var reader = await command.ExecuteReaderAsync();
                    {
                        var defsFromDataReader = new List<PropertyDef>();
                        while (await reader.ReadAsync())
                        {
                            // The order in which rows come back decides both the predicted
                            // ordinals and the column order that CreateTablesAsync writes, which
                            // is why both use this same list.
                            var name = reader.GetString(0);
                            // A definition whose _Val column already exists takes that column's
                            // real ordinal; otherwise it is assigned the next predicted slot,
                            // which is the position the column will have once AddMissingColumns or
                            // the CREATE TABLE adds it.
                            var isFirstOrdinal = !existingColumns.TryGetValue(name + "_Val", out var ordinal);
                            var def = new PropertyDef
                            {
                                Name = name,
                                Type = reader.GetString(1),
                                Ordinal = isFirstOrdinal ? newColumnOrdinal : ordinal
                            };

                            if (isFirstOrdinal)
                            {
                                // Each property occupies two adjacent columns, _Val then _OVal, so
                                // the next free ordinal advances by 2. Example: with 22 special
                                // columns and an empty table, the first definition gets ordinal 22
                                // (_Val) and 23 (_OVal), the second gets 24.
                                newColumnOrdinal += 2;
                            }

                            defsFromDataReader.Add(def);
                        }

                        // Required properties are appended only when ComponentDefinitionProperty
                        // does not already list them by exact name, so they always get columns
                        // even in an empty definition table.
                        foreach (var defMissingFromDb in _requiredPropertyDefs.Where(r => defsFromDataReader.All(p => p.Name != r.Name)))
                        {
                            var isFirstOrdinal = !existingColumns.TryGetValue(defMissingFromDb.Name + "_Val", out var ordinal);
                            var def = new PropertyDef
                            {
                                Name = defMissingFromDb.Name,
                                Type = defMissingFromDb.Type,
                                Ordinal = isFirstOrdinal ? newColumnOrdinal : ordinal
                            };
                            if (isFirstOrdinal)
                            {
                                newColumnOrdinal += 2;
                            }
                            defsFromDataReader.Add(def);
                        }

                        // The list is stored on the uncached path as well, so later calls with
                        // useCache true reuse it.
                        _definitions = defsFromDataReader;
                    }
                }
            }

            return _definitions;
        }

        /// <summary>
        /// Brings the schema in line with the definitions: it adds missing property columns to an
        /// existing Component table, creates the table if it is absent, and creates the edit
        /// trigger and the suggestion table. Each step is either IF NOT EXISTS or guarded by a
        /// column check, so running it again on an up-to-date database changes nothing.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            // Definitions are loaded without the cache so columns added since the last load are
            // seen, and loaded again after AddMissingColumns so that ordinals match the real
            // table.
            var properties = await GetPropertyDefinitions(false);
            var addedColumns = await AddMissingColumns(properties);
            if (addedColumns)
            {
                properties = await GetPropertyDefinitions(false);
            }
            // When the table already exists this statement does nothing, and new columns come only
            // from AddMissingColumns. Otherwise it lays out the special columns followed by a
            // _Val/_OVal pair per definition, in the order the predicted ordinals assumed.
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("CREATE TABLE IF NOT EXISTS 'Component' (");
            var triggerSql = new StringBuilder();
            // The trigger sets IsEdited to 1 when any property's _Val differs from its _OVal in
            // the inserted row. A NULL on either side makes that comparison NULL rather than true.
            triggerSql.AppendLine(
                @"CREATE TRIGGER IF NOT EXISTS mark_component_edited 
AFTER INSERT ON Component
BEGIN
UPDATE Component SET IsEdited = ");
            // Every special column is declared, including IsEdited, which inserts leave to the
            // trigger.
            foreach (var (name, sqlType, isSpecialColumn) in _specialColumns)
            {
                stringBuilder.AppendLine($"'{name}' {sqlType},");
            }

            // properties.Last() throws on an empty list; this relies on _requiredPropertyDefs
            // always adding at least one definition.
            var last = properties.Last();
            foreach (var p in properties)
            {
                var sqlType = GetSqlTypeFromPropertyType(p.Type);
                // The last definition closes both the column list and the trigger body. Example
                // with definitions A then B: the trigger reads "UPDATE Component SET IsEdited =
                // NEW.[A_Val] != NEW.[A_OVal] OR NEW.[B_Val] != NEW.[B_OVal] WHERE Id = NEW.Id;
                // END;".
                if (p == last)
                {
                    stringBuilder.AppendLine($"[{p.Name}_Val] {sqlType},");
                    stringBuilder.AppendLine($"[{p.Name}_OVal] {sqlType});");
                    triggerSql.AppendLine($"NEW.[{p.Name}_Val] != NEW.[{p.Name}_OVal] WHERE Id = NEW.Id; END;");
                }
                else
                {
                    stringBuilder.AppendLine($"[{p.Name}_Val] {sqlType},");
                    stringBuilder.AppendLine($"[{p.Name}_OVal] {sqlType},");
                    triggerSql.AppendLine($"NEW.[{p.Name}_Val] != NEW.[{p.Name}_OVal] OR");
                }
            }
            await using var command = _connection.CreateCommand();
            command.CommandText = stringBuilder.ToString();
            await command.ExecuteNonQueryAsync();

            // IF NOT EXISTS keeps an existing trigger as it is, so its comparison list is the one
            // built when it was first created. It fires AFTER INSERT, which includes the REPLACE
            // statements used for updates.
            await using var triggerCommand = _connection.CreateCommand();
            triggerCommand.CommandText = triggerSql.ToString();
            await triggerCommand.ExecuteNonQueryAsync();

            await using var suggestionsCommand = _connection.CreateCommand();
            // The suggestion table does not depend on the definitions and is created last, from
            // its fixed DDL.
            suggestionsCommand.CommandText = ComponentPropertySuggestionDdl;
            await suggestionsCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns true when at least one pair of columns was added, which tells CreateTablesAsync
        /// to reload definitions so their ordinals match the real table.
        /// </summary>
        private async Task<bool> AddMissingColumns(List<PropertyDef> propertyDefs)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select count(*) from sqlite_master where type = 'table' and name = 'Component';";
            // With no Component table there is nothing to alter; CreateTablesAsync then creates
            // the table with every column.
            if ((long)await command.ExecuteScalarAsync() == 0)
            {
                return false;
            }

            await using var columnCommand = _connection.CreateCommand();
            columnCommand.CommandText = "PRAGMA table_info(Component);";
            await using var reader = await columnCommand.ExecuteReaderAsync();

            var existingColumns = new List<string>();
            while (await reader.ReadAsync())
            {
                existingColumns.Add(reader.GetString(1));
            }

            var added = false;
            foreach (var property in propertyDefs)
            {
                // The check is by exact column name, and both _Val and _OVal are added together
                // when _Val is missing.
                if (!existingColumns.Contains($"{property.Name}_Val"))
                {
                    added = true;
                    await using var addColumnCommand = _connection.CreateCommand();
                    // Example: a "Tag" definition of type "string" produces "ALTER TABLE Component
                    // ADD COLUMN [Tag_Val] nvarchar;", and then the same for [Tag_OVal]. ALTER
                    // TABLE appends columns, so the pair stays adjacent at the end of the table,
                    // as the Ordinal + 1 rule requires.
                    addColumnCommand.CommandText =
                        $"ALTER TABLE Component ADD COLUMN [{property.Name}_Val] {GetSqlTypeFromPropertyType(property.Type)};";
                    await addColumnCommand.ExecuteNonQueryAsync();

                    await using var addColumnCommand2 = _connection.CreateCommand();
                    addColumnCommand2.CommandText =
                        $"ALTER TABLE Component ADD COLUMN [{property.Name}_OVal] {GetSqlTypeFromPropertyType(property.Type)};";
                    await addColumnCommand2.ExecuteNonQueryAsync();
                }
            }

            return added;
        }

        /// <summary>
        /// Name and Type come from ComponentDefinitionProperty or _requiredPropertyDefs. Ordinal is
        /// the reader position of the _Val column, with _OVal at Ordinal + 1.
        /// </summary>
        private class PropertyDef
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public int Ordinal { get; set; }
        }
    }
}
