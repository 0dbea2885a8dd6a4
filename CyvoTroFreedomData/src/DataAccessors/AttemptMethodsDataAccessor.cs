/*
 * Stores AttemptMethod records and their component type links in two tables, and reads them back
 * with the links attached. CreateTablesAsync has to run before any insert or read. InsertAllAsync
 * writes the main rows first and the link rows second, each in its own transaction. The readers
 * first load the main rows, key them by Id in a dictionary, and then fold the link rows into each
 * method's ComponentTypeIds. Every member works through the shared _connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using AttemptMethod = CyvoTro.Freedom.Data.Models.AttemptMethod;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class AttemptMethodsDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// Columns must stay in this order, because the readers use select * and read by position 0
        /// to 4. Ids are 36-character text compared case-insensitively.
        /// </summary>
        private const string AttemptMethodDdl = @"CREATE TABLE IF NOT EXISTS 'AttemptMethod' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'Name' varchar ,
'IsNew' integer ,
'Rank' integer ,
'AttemptTypeId' varchar(36) COLLATE NOCASE );";

        /// <summary>
        /// This table has no key or unique constraint, so the same pair can be stored twice. The
        /// readers remove such repeats when they build ComponentTypeIds.
        /// </summary>
        private const string AttemptMethodComponentTypesDdl = @"CREATE TABLE IF NOT EXISTS 'AttemptMethodsComponentTypes' (
'AttemptMethodId' varchar(36) COLLATE NOCASE ,
'ComponentTypeId' varchar(36) COLLATE NOCASE );";

        public AttemptMethodsDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }
        
        
        /// <summary>
        /// IF NOT EXISTS lets this run again on an existing database without error.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var attemptMethodsCommand = _connection.CreateCommand();
            attemptMethodsCommand.CommandText = AttemptMethodDdl;
            await attemptMethodsCommand.ExecuteNonQueryAsync();

            await using var attemptMethodComponentTypesCommand = _connection.CreateCommand();
            attemptMethodComponentTypesCommand.CommandText = AttemptMethodComponentTypesDdl;
            await attemptMethodComponentTypesCommand.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(ICollection<AttemptMethod> attemptMethods)
        {
            // An empty collection returns before any connection is opened or any transaction is
            // begun. A null collection throws from Any.
            if (!attemptMethods.Any()) return;

            // The two inserts commit separately. If the link insert fails, the main rows written
            // by the first call stay committed.
            await InsertAttemptMethods(attemptMethods);
            await InsertAttemptMethodsComponentTypes(attemptMethods);
        }
        
        /// <summary>
        /// One command and one set of parameters are built once and reused for every row, with only
        /// their values changing. A failing row, such as a duplicate Id hitting the primary key,
        /// throws before Commit. Disposing the uncommitted transaction then rolls back every row
        /// from this call.
        /// </summary>
        private async Task InsertAttemptMethods(ICollection<AttemptMethod> attemptMethods)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText =
                @"INSERT INTO AttemptMethod (Id, Name, IsNew, Rank, AttemptTypeId) VALUES (@Id, @Name, @IsNew, @Rank, @AttemptTypeId);";
            command.Transaction = transaction;

            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var name = command.CreateParameter();
            name.ParameterName = "@Name";
            command.Parameters.Add(name);
            var isNew = command.CreateParameter();
            isNew.ParameterName = "@IsNew";
            command.Parameters.Add(isNew);
            var rank = command.CreateParameter();
            rank.ParameterName = "@Rank";
            command.Parameters.Add(rank);
            var attemptTypeId = command.CreateParameter();
            attemptTypeId.ParameterName = "@AttemptTypeId";
            command.Parameters.Add(attemptTypeId);

            foreach (var am in attemptMethods)
            {
                id.Value = am.Id;
                name.Value = am.Name;
                // GetNewAsync selects rows where this column equals 1.
                isNew.Value = am.IsNew;
                rank.Value = am.Rank;
                attemptTypeId.Value = am.AttemptTypeId;

                await command.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        private async Task InsertAttemptMethodsComponentTypes(ICollection<AttemptMethod> attemptMethods)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText =
                @"INSERT INTO AttemptMethodsComponentTypes (AttemptMethodId, ComponentTypeId) VALUES (@AttemptMethodId, @ComponentTypeId);";
            command.Transaction = transaction;

            var am = command.CreateParameter();
            am.ParameterName = "@AttemptMethodId";
            command.Parameters.Add(am);
            var ct = command.CreateParameter();
            ct.ParameterName = "@ComponentTypeId";
            command.Parameters.Add(ct);

            foreach (var att in attemptMethods)
            {
                // A null list is skipped, and an empty list adds no rows. The method Id is set
                // once and shared by all of its inner rows. For example, method M with ids [A, B]
                // writes (M, A) and (M, B).
                if (att.ComponentTypeIds == null) continue;
                am.Value = att.Id;
                foreach (var id in att.ComponentTypeIds)
                {
                    ct.Value = id;

                    await command.ExecuteNonQueryAsync();
                }
            }

            transaction.Commit();
        }

        /// <summary>
        /// Runs two queries. The join limits link rows to new methods, so each AttemptMethodId read
        /// from them has a matching key in the map.
        /// </summary>
        public async Task<List<AttemptMethod>> GetNewAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select * from AttemptMethod where IsNew = 1";

            await using var reader = await command.ExecuteReaderAsync();
            var attemptMethods = await FromDataReaderAsync(reader);
            // The map holds the same objects as the returned list, so filling ComponentTypeIds
            // through it changes the list entries.
            var map = attemptMethods.ToDictionary(am => am.Id);

            await using var componentTypesCommand = _connection.CreateCommand();
            componentTypesCommand.CommandText =
                @"select amct.* from AttemptMethodsComponentTypes amct join AttemptMethod am on amct.AttemptMethodId = am.Id where am.IsNew = 1;";

            await using var componentTypesReader = await componentTypesCommand.ExecuteReaderAsync();
            while (await componentTypesReader.ReadAsync())
            {
                var attemptMethodId = componentTypesReader.GetGuid(0);
                var componentTypeId = componentTypesReader.GetGuid(1);

                // The list is created on the first link row for a method, and Contains drops
                // repeated pairs. For example, rows (M, A), (M, A), (M, B) give M the list [A, B].
                map[attemptMethodId].ComponentTypeIds ??= new List<Guid>();
                if (!map[attemptMethodId].ComponentTypeIds.Contains(componentTypeId))
                    map[attemptMethodId].ComponentTypeIds.Add(componentTypeId);
            }

            return attemptMethods;
        }

        /// <summary>
        /// Reads columns by position, so it depends on select * returning them in the order the DDL
        /// declares.
        /// </summary>
        private static async Task<List<AttemptMethod>> FromDataReaderAsync(DbDataReader reader)
        {
            List<AttemptMethod> list = new List<AttemptMethod>();
            while (await reader.ReadAsync())
            {
                var model = new AttemptMethod
                {
                    Id = reader.GetGuid(0),
                    Name = reader.GetString(1),
                    IsNew = reader.GetBoolean(2),
                    Rank = reader.GetInt32(3),
                    AttemptTypeId = reader.GetGuid(4)
                };
                list.Add(model);
            }

            return list;
        }

        /// <summary>
        /// Blocking twin of FromDataReaderAsync, used by GetAll, with the same column positions.
        /// </summary>
        private static List<AttemptMethod> FromDataReader(DbDataReader reader)
        {
            List<AttemptMethod> list = new List<AttemptMethod>();
            while (reader.Read())
            {
                var model = new AttemptMethod
                {
                    Id = reader.GetGuid(0),
                    Name = reader.GetString(1),
                    IsNew = reader.GetBoolean(2),
                    Rank = reader.GetInt32(3),
                    AttemptTypeId = reader.GetGuid(4)
                };
                list.Add(model);
            }

            return list;
        }
        
        public async Task<List<AttemptMethod>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select * from AttemptMethod;";

            await using var reader = await command.ExecuteReaderAsync();
            var attemptMethods = await FromDataReaderAsync(reader);
            // The second query is not filtered. If a link row names an AttemptMethodId that is not
            // in the map, the indexer throws KeyNotFoundException.
            var map = attemptMethods.ToDictionary(am => am.Id);

            await using var componentTypesCommand = _connection.CreateCommand();
            componentTypesCommand.CommandText =
                @"select AttemptMethodId, ComponentTypeId from AttemptMethodsComponentTypes;";

            await using var componentTypesReader = await componentTypesCommand.ExecuteReaderAsync();
            while (await componentTypesReader.ReadAsync())
            {
                var attemptMethodId = componentTypesReader.GetGuid(0);
                var componentTypeId = componentTypesReader.GetGuid(1);

                map[attemptMethodId].ComponentTypeIds ??= new List<Guid>();
                if (!map[attemptMethodId].ComponentTypeIds.Contains(componentTypeId))
                    map[attemptMethodId].ComponentTypeIds.Add(componentTypeId);
            }

            return attemptMethods;
        }

        /// <summary>
        /// Follows the same steps as GetAllAsync, but uses blocking calls.
        /// </summary>
        public List<AttemptMethod> GetAll()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"select * from AttemptMethod;";

            using var reader = command.ExecuteReader();
            var attemptMethods = FromDataReader(reader);
            var map = attemptMethods.ToDictionary(am => am.Id);

            using var componentTypesCommand = _connection.CreateCommand();
            componentTypesCommand.CommandText =
                @"select AttemptMethodId, ComponentTypeId from AttemptMethodsComponentTypes;";

            using var componentTypesReader = componentTypesCommand.ExecuteReader();
            while (componentTypesReader.Read())
            {
                var attemptMethodId = componentTypesReader.GetGuid(0);
                var componentTypeId = componentTypesReader.GetGuid(1);

                map[attemptMethodId].ComponentTypeIds ??= new List<Guid>();
                if (!map[attemptMethodId].ComponentTypeIds.Contains(componentTypeId))
                    map[attemptMethodId].ComponentTypeIds.Add(componentTypeId);
            }

            return attemptMethods;
        }
    }
}
