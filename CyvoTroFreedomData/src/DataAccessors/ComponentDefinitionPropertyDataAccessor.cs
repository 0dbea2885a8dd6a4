/*
 * Stores and reads component definition property rows in the ComponentDefinitionProperty table.
 * CreateTablesAsync issues the DDL and InsertAllAsync writes a list of properties inside one
 * transaction. GetAllAsync, GetAll and GetAsync select rows and turn them into
 * ComponentDefinitionProperty objects through FromDataReader or FromDataReaderAsync. Both readers
 * map columns by position, so the column order in ComponentDefinitionPropertyDdl has to agree with
 * every read path.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using System.Linq;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class ComponentDefinitionPropertyDataAccessor : ICreateTables
    {
        /// <summary>
        /// Shared by every method; only InsertAllAsync calls OpenAsync on it, and the other methods
        /// use the connection in whatever state it is in.
        /// </summary>
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// IF NOT EXISTS lets CreateTablesAsync run repeatedly without error. Id uses NOCASE, so
        /// two Ids that differ only in letter case count as the same key. Name is UNIQUE under the
        /// default case-sensitive comparison.
        /// </summary>
        public const string ComponentDefinitionPropertyDdl = @"CREATE TABLE IF NOT EXISTS 'ComponentDefinitionProperty' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'Name' varchar UNIQUE ,
'Type' varchar ,
'IsRequired' integer ,
'Source' varchar ,
'Label' varchar ,
'Group' varchar ,
'DisplayOrder' integer ,
'IsFlagProperty' integer ,
'TechCanAddToPicklist' integer ,
'Rank' integer );";

        internal ComponentDefinitionPropertyDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Writes each item of the list as one row and commits once at the end; an empty list
        /// commits a transaction with no rows. If any insert throws, for instance on a repeated Id
        /// or Name, Commit is never reached and the transaction is disposed uncommitted, so none of
        /// the rows from this call are kept.
        /// </summary>
        public async Task InsertAllAsync(List<ComponentDefinitionProperty> propertyDefinitions)
        {
            await _connection.OpenAsync();
            // Begun after OpenAsync because a transaction needs an open connection; it is attached
            // to the command below.
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            {
                // Group is quoted in the column list because GROUP is an SQL keyword.
                command.CommandText =
                    "INSERT INTO ComponentDefinitionProperty (Id, Name, Type, IsRequired, Source, Label, 'Group', DisplayOrder, IsFlagProperty, TechCanAddToPicklist, Rank) " +
                    "VALUES (@Id, @Name, @Type, @IsRequired, @Source, @Label, @Group, @DisplayOrder, @IsFlagProperty, @TechCanAddToPicklist, @Rank);";

                command.Transaction = transaction;
                // Each parameter is created and added once; the loop below only swaps their Value,
                // so one command object serves every row.
                var id = command.CreateParameter();
                id.ParameterName = "@Id";
                command.Parameters.Add(id);
                var name = command.CreateParameter();
                name.ParameterName = "@Name";
                command.Parameters.Add(name);
                var type = command.CreateParameter();
                type.ParameterName = "@Type";
                command.Parameters.Add(type);
                var isRequired = command.CreateParameter();
                isRequired.ParameterName = "@IsRequired";
                command.Parameters.Add(isRequired);
                var source = command.CreateParameter();
                source.ParameterName = "@Source";
                command.Parameters.Add(source);
                var label = command.CreateParameter();
                label.ParameterName = "@Label";
                command.Parameters.Add(label);
                var group = command.CreateParameter();
                group.ParameterName = "@Group";
                command.Parameters.Add(group);
                var displayOrder = command.CreateParameter();
                displayOrder.ParameterName = "@DisplayOrder";
                command.Parameters.Add(displayOrder);
                var isFlagProperty = command.CreateParameter();
                isFlagProperty.ParameterName = "@IsFlagProperty";
                command.Parameters.Add(isFlagProperty);
                var techCanAddToPicklist = command.CreateParameter();
                techCanAddToPicklist.ParameterName = "@TechCanAddToPicklist";
                command.Parameters.Add(techCanAddToPicklist);
                var rank = command.CreateParameter();
                rank.ParameterName = "@Rank";
                command.Parameters.Add(rank);

                foreach (var propertyDefinition in propertyDefinitions)
                {
                    id.Value = propertyDefinition.Id;
                    name.Value = propertyDefinition.Name;
                    type.Value = propertyDefinition.Type;
                    isRequired.Value = propertyDefinition.IsRequired;
                    // Only Source, Label and Group pass through AsDbNull; the other properties are
                    // assigned as they are.
                    source.Value = propertyDefinition.Source.AsDbNull();
                    label.Value = propertyDefinition.Label.AsDbNull();
                    group.Value = propertyDefinition.Group.AsDbNull();
                    displayOrder.Value = propertyDefinition.DisplayOrder;
                    isFlagProperty.Value = propertyDefinition.IsFlagProperty;
                    techCanAddToPicklist.Value = propertyDefinition.TechCanAddToPicklist;
                    rank.Value = propertyDefinition.Rank;
                    // Runs inside the transaction, so each row stays pending until the Commit
                    // below.
                    await command.ExecuteNonQueryAsync();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Must run before any insert or read, because those statements fail when the table is
        /// absent.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = ComponentDefinitionPropertyDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Async counterpart of GetAll; returns an empty list when the table has no rows.
        /// </summary>
        public async Task<List<ComponentDefinitionProperty>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "select * from ComponentDefinitionProperty;";
            await using var reader = await command.ExecuteReaderAsync();

            return await FromDataReaderAsync(reader);
        }

        /// <summary>
        /// Blocking version of GetAllAsync that reads the same rows through FromDataReader.
        /// </summary>
        public List<ComponentDefinitionProperty> GetAll()
        {
	            using var command = _connection.CreateCommand();
	            command.CommandText = "select * from ComponentDefinitionProperty;";
            using var reader = command.ExecuteReader();

            return FromDataReader(reader);
        }

        /// <summary>
        /// Maps columns by ordinal and relies on select * returning them in DDL order: 0 Id, 1
        /// Name, 2 Type, and so on up to 10 Rank. Adding or reordering DDL columns shifts these
        /// positions. FromDataReaderAsync holds a second copy of the same mapping that must change
        /// with it.
        /// </summary>
        private static List<ComponentDefinitionProperty> FromDataReader(DbDataReader reader)
        {
            var list = new List<ComponentDefinitionProperty>();
            while (reader.Read())
            {
                // IsRequired, IsFlagProperty and TechCanAddToPicklist are integer columns read
                // back as booleans. Source, Label, Group and Rank go through the OrDefault
                // helpers, while Name, Type and DisplayOrder are read directly.
                var typ = new ComponentDefinitionProperty
                {
                    Id = reader.GetGuid(0),
                    Name = reader.GetString(1),
                    Type = reader.GetString(2),
                    IsRequired = reader.GetBoolean(3),
                    Source = reader.GetStringOrDefault(4),
                    Label = reader.GetStringOrDefault(5),
                    Group = reader.GetStringOrDefault(6),
                    DisplayOrder = reader.GetInt32(7),
                    IsFlagProperty = reader.GetBoolean(8),
                    TechCanAddToPicklist = reader.GetBoolean(9),
                    Rank = reader.GetInt32OrDefault(10)
                };
                list.Add(typ);
            }

            return list;
        }

        private static async Task<List<ComponentDefinitionProperty>> FromDataReaderAsync(DbDataReader reader)
        {
            var list = new List<ComponentDefinitionProperty>();
            while (await reader.ReadAsync())
            {
                var typ = new ComponentDefinitionProperty
                {
                    Id = reader.GetGuid(0),
                    Name = reader.GetString(1),
                    Type = reader.GetString(2),
                    IsRequired = reader.GetBoolean(3),
                    Source = reader.GetStringOrDefault(4),
                    Label = reader.GetStringOrDefault(5),
                    Group = reader.GetStringOrDefault(6),
                    DisplayOrder = reader.GetInt32(7),
                    IsFlagProperty = reader.GetBoolean(8),
                    TechCanAddToPicklist = reader.GetBoolean(9),
                    Rank = reader.GetInt32OrDefault(10)
                };
                list.Add(typ);
            }

            return list;
        }

        /// <summary>
        /// Looks a property up by name without regard to letter case and returns null when no row
        /// matches.
        /// </summary>
        public async Task<ComponentDefinitionProperty> GetAsync(string propertyName)
        {
            await using var command = _connection.CreateCommand();
            // NOCASE applies only to this comparison. The UNIQUE constraint on Name compares
            // case-sensitively, so names such as Color and COLOR can both be stored and both match
            // here.
            command.CommandText = "select * from ComponentDefinitionProperty where Name = @name COLLATE NOCASE;";
            var nameParam = command.CreateParameter();
            nameParam.ParameterName = "@name";
            nameParam.Value = propertyName;
            command.Parameters.Add(nameParam);

            await using var reader = await command.ExecuteReaderAsync();
            var result = await FromDataReaderAsync(reader);

            // When several rows match, only the first one returned by the reader is kept.
            return result.FirstOrDefault();
        }
    }
}
