/*
 * Stores tours and their links to components in SQLite and reads them back, including a per-tour
 * summary. CreateTablesAsync must run before the insert and query methods, because they use the
 * Tour and ComponentTourMap tables it creates. GetAll also joins InspectionWhy, LookupItem,
 * AVOInspection and ComponentInspection, and this class does not create those tables. All methods
 * share one MobileDatabaseConnection; only the two InsertAllAsync overloads open it, and they wrap
 * their writes in a transaction. Readers map columns by position, so the column order in each
 * query and table definition must match the mapping code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using Cyvotro.Common.Util;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class TourDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        internal TourDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Ids are GUID text, and COLLATE NOCASE makes lookups on them match regardless of letter
        /// case.
        /// </summary>
        private const string TourDdl = @"CREATE TABLE IF NOT EXISTS 'Tour' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'Name' varchar ,
'Type' varchar ,
'SafetyEquipment' varchar );";
        
        /// <summary>
        /// Link table between tours and components. TourId and ComponentId have no foreign-key
        /// constraint, so nothing here stops a link from naming a row that does not exist.
        /// </summary>
        private const string ComponentTourMapDdl = @"CREATE TABLE IF NOT EXISTS 'ComponentTourMap' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'TourId' varchar(36) COLLATE NOCASE ,
'ComponentId' varchar(36) COLLATE NOCASE );";

        /// <summary>
        /// Both statements use IF NOT EXISTS, so calling this again on an existing database leaves
        /// the tables and their rows as they are.
        /// </summary>
        public async Task CreateTablesAsync()
        {
            await using var tourCommand = _connection.CreateCommand();
            tourCommand.CommandText = TourDdl;
            await tourCommand.ExecuteNonQueryAsync();

            await using var tourComponentMapCommand = _connection.CreateCommand();
            tourComponentMapCommand.CommandText = ComponentTourMapDdl;
            await tourComponentMapCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Writes every tour in one transaction. The command and its four parameters are built
        /// once, and only their values change for each row. If any insert throws, for example on a
        /// duplicate Id, the transaction is disposed without Commit and none of the batch is kept.
        /// An empty sequence commits an empty transaction.
        /// </summary>
        public async Task InsertAllAsync(IEnumerable<Tour> tours)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();

            await using var command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO Tour (Id, Name, Type, SafetyEquipment) VALUES (@Id, @Name, @Type, @SafetyEquipment);";
            // Microsoft.Data.Sqlite requires a command on a connection with a pending transaction
            // to be enlisted in that transaction.
            command.Transaction = transaction;
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var name = command.CreateParameter();
            name.ParameterName = "@Name";
            command.Parameters.Add(name);
            var type = command.CreateParameter();
            type.ParameterName = "@Type";
            command.Parameters.Add(type);
            var safetyEquipment = command.CreateParameter();
            safetyEquipment.ParameterName = "@SafetyEquipment";
            command.Parameters.Add(safetyEquipment);
            foreach (var tour in tours)
            {
                id.Value = tour.Id;
                name.Value = tour.Name;
                type.Value = tour.Type;
                safetyEquipment.Value = tour.SafetyEquipment.AsDbNull();
                
                await command.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }
        
        /// <summary>
        /// Follows the same pattern as the Tour overload: one reused command, one transaction, and
        /// all or nothing for the whole sequence.
        /// </summary>
        public async Task InsertAllAsync(IEnumerable<ComponentTourMap> tourComponents)
        {
            await _connection.OpenAsync();
            await using var transaction = _connection.Connection.BeginTransaction();

            await using var command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO ComponentTourMap (Id, TourId, ComponentId) VALUES (@Id, @TourId, @ComponentId);";
            command.Transaction = transaction;
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
            var tourId = command.CreateParameter();
            tourId.ParameterName = "@TourId";
            command.Parameters.Add(tourId);
            var componentId = command.CreateParameter();
            componentId.ParameterName = "@ComponentId";
            command.Parameters.Add(componentId);

            foreach (var tourComponent in tourComponents)
            {
                id.Value = tourComponent.Id;
                tourId.Value = tourComponent.TourId;
                componentId.Value = tourComponent.ComponentId;

                await command.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Returns every link row for the component, or an empty list when it has none. select *
        /// relies on the table's column order: Id, TourId, ComponentId.
        /// </summary>
        public async Task<List<ComponentTourMap>> GetByComponentIdAsync(Guid componentId)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select * from ComponentTourMap where ComponentId = @componentId;";
            var param = command.CreateParameter();
            param.ParameterName = "@componentId";
            param.Value = componentId;
            command.Parameters.Add(param);

            await using var reader = await command.ExecuteReaderAsync();
            return await ComponentTourMapFromDataReaderAsync(reader);
        }

        private static async Task<List<ComponentTourMap>> ComponentTourMapFromDataReaderAsync(System.Data.Common.DbDataReader reader)
        {
            var result = new List<ComponentTourMap>();
            while (await reader.ReadAsync())
            {
                var item = new ComponentTourMap
                           {
                               Id = reader.GetGuid(0),
                               TourId = reader.GetGuid(1),
                               ComponentId = reader.GetGuid(2)
                           };
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Gets the tour named 'New Components' and creates it first if it is missing. INSERT …
        /// SELECT … WHERE NOT EXISTS inserts only when no tour has that name, so on later calls the
        /// fresh Guid is discarded and the existing row's Id is returned. The INSERT yields no
        /// rows, so the reader's first result set comes from the trailing select.
        /// </summary>
        public async Task<Tour> GetNewComponentTourAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO Tour(Id, Name, Type, SafetyEquipment)
SELECT @newId, 'New Components', 'Tour', NULL
WHERE NOT EXISTS (select Id from Tour where Name = 'New Components');
select * from Tour where Name = 'New Components';";
            var param = command.CreateParameter();
            param.ParameterName = "@newId";
            param.Value = Guid.NewGuid();
            command.Parameters.Add(param);

            await using var reader = await command.ExecuteReaderAsync();
            // Only the first row is read. If several tours share the name, the code uses whichever
            // row SQLite returns first.
            await reader.ReadAsync();

            return new Tour
                   {
                       Id = reader.GetGuid(0),
                       Name = reader.GetString(1),
                       Type = reader.GetString(2),
                       SafetyEquipment = reader.GetStringOrDefault(3)
                   };
        }

        /// <summary>
        /// Synchronous, unlike the other reads. Rows come back in SQL order and are then sorted in
        /// memory by Name with NaturalComparer.
        /// </summary>
        public List<TourExt> GetAll()
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = TourQuery;
                using (var reader = command.ExecuteReader())
                    return TourExtFromDataReader(reader)
                           .OrderBy(i => i.Name, new NaturalComparer())
                           .ToList();
            }
        }

        /// <summary>
        /// Positions 0–7 follow the select list of TourQuery. FixTag's 0/1 integer is read as a
        /// bool.
        /// </summary>
        private static List<TourExt> TourExtFromDataReader(System.Data.Common.DbDataReader reader)
        {
            var result = new List<TourExt>();
            while (reader.Read())
            {
                var item = new TourExt
                           {
                               Id = reader.GetGuid(0),
                               Name = reader.GetString(1),
                               Type = reader.GetString(2),
                               SafetyEquipment = reader.GetStringOrDefault(3),
                               Count = reader.GetInt32(4),
                               FixTag = reader.GetBoolean(5),
                               Remaining = reader.GetInt32(6),
                               Monitored = reader.GetInt32(7)
                           };
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Returns one row per tour that has at least one ComponentTourMap link; s1 uses an inner
        /// join, so tours with no links are absent. Count is the number of distinct linked
        /// components. FixTag is 1 when the tour has an InspectionWhy whose WhyId is a LookupItem
        /// with SysCode 'FixTag', and coalesce makes it 0 otherwise. Remaining counts InspectionWhy
        /// rows that have neither a matching AVOInspection nor a ComponentInspection for the same
        /// component and why. Monitored is Count minus Remaining, so 10 components with 3 open rows
        /// gives 7.
        /// </summary>
        private const string TourQuery = @"select s1.Id, s1.Name, s1.Type, s1.SafetyEquipment, s1.[Count]
	, coalesce(s2.FixTag, 0) as [FixTag]
	, coalesce(s3.Remaining, 0) as [Remaining]
	, s1.[Count] - coalesce(s3.Remaining, 0) as [Monitored]
from
	(select t.Id, t.Name, t.Type, t.SafetyEquipment, count(distinct ctm.ComponentId) as [Count] from Tour t
		inner join ComponentTourMap ctm on t.Id = ctm.TourId
		group by t.Id
	) s1
	
	left join (
		select distinct t.Id, case when l.id is null then 0 else 1 end as [FixTag] from Tour t
		inner join InspectionWhy iw on t.Id = iw.TourId
		inner join LookupItem l on iw.WhyId = l.Id and l.SysCode = 'FixTag'
	) s2 on s1.Id = s2.Id
	
	left join (
		select iw.TourId
			, count(iw.ComponentId) as [Remaining]
		from InspectionWhy iw
			left join AVOInspection avo on avo.ComponentId = iw.ComponentId 
				and avo.WhyId = iw.WhyId
			
			left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId 
				and m21.M21Why = iw.WhyId
		where avo.Id is null and m21.Id is null
		group by iw.TourId
	) s3 on s1.Id = s3.TourId";
    }
}
