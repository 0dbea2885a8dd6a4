using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using Cyvotro.Common.Extensions.Data;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Data access for the LookupItem table, with every row held in memory after the first full
    /// read so later lookups filter the list instead of querying again.
    /// </summary>
    public class LookupItemDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// Null means not loaded; any insert sets it back to null so the next read reloads from the
        /// table.
        /// </summary>
        private List<LookupItem> _cache;
        /// <summary>
        /// The table has no primary key, so inserting an Id that is already present adds a second
        /// row rather than failing.
        /// </summary>
        public const string LookupItemDdl = "CREATE TABLE IF NOT EXISTS 'LookupItem' (\r\n" +
                                                "'Id' varchar(36) COLLATE NOCASE ,\r\n" +
                                                "'SysCode' varchar ,\r\n" +
                                                "'Code' varchar ,\r\n" +
                                                "'Description' varchar ,\r\n" +
                                                "'Rank' integer ,\r\n" +
                                                "'Type' varchar ,\r\n" +
                                                "'ParentId' varchar(36) COLLATE NOCASE ,\r\n" +
                                                "'IsDeleted' integer ,\r\n" +
                                                "'IsNew' integer );";

        internal LookupItemDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = LookupItemDdl;
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Inserts each lookupItem in our list in a single transaction.
        /// </summary>
        /// <param name="lookups">A list of lookups to insert.</param>
        public async Task InsertAllAsync(List<LookupItem> lookups)
        {
            // The cache is cleared before writing, so a failed insert still forces the next read
            // to go back to the table.
            _cache = null;
            await _connection.OpenAsync();

            // A single transaction makes the whole list commit together; if one insert throws, the
            // transaction is disposed without Commit and none of the rows are kept.
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO LookupItem (Id, SysCode, Code, Description, Rank, Type, ParentId, IsDeleted, IsNew) " +
                                  "VALUES (@Id, @SysCode, @Code, @Description, @Rank, @Type, @ParentId, @IsDeleted, @IsNew);";
            command.Transaction = transaction;
            
            // The parameters are created once and only their values change per item, so the same
            // command text is reused for every row.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);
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

            // An empty list commits an empty transaction and leaves the table unchanged.
            foreach (var lookup in lookups)
            {
                id.Value = lookup.Id;
                sysCode.Value = lookup.SysCode;
                code.Value = lookup.Code;
                description.Value = lookup.Description;
                rank.Value = lookup.Rank;
                type.Value = lookup.Type;
                // A null ParentId has to be sent as DBNull, because a parameter holding a plain
                // null value is not treated as SQL NULL.
                parentId.Value = (object)lookup.ParentId ?? DBNull.Value;
                isDeleted.Value = lookup.IsDeleted;
                isNew.Value = lookup.IsNew;
                await command.ExecuteNonQueryAsync();
            }

            transaction.Commit();
        }

        public void Insert(LookupItem lookup)
        {
            // Unlike InsertAllAsync, this runs outside any transaction and does not open the
            // connection first.
            _cache = null;
            
            var command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO LookupItem (Id, SysCode, Code, Description, Rank, Type, ParentId, IsDeleted, IsNew) " +
                                    "VALUES (@Id, @SysCode, @Code, @Description, @Rank, @Type, @ParentId, @IsDeleted, @IsNew);";
            command.AddParameter("@Id", lookup.Id);
            command.AddParameter("@SysCode", lookup.SysCode);
            command.AddParameter("@Code", lookup.Code);
            command.AddParameter("@Description", lookup.Description);
            command.AddParameter("@Rank", lookup.Rank);
            command.AddParameter("@Type", lookup.Type);
            command.AddParameter("@ParentId", lookup.ParentId);
            command.AddParameter("@IsDeleted", lookup.IsDeleted);
            command.AddParameter("@IsNew", lookup.IsNew);
            command.ExecuteNonQuery();
        }

        public async Task<List<LookupItem>> GetNewAsync()
        {
            var all = await GetAllAsync();
            return all.Where(l => l.IsNew).ToList();
        }

        /// <summary>
        /// Each row is built as a LookupItem and then cast to TLookupItem, so any TLookupItem other
        /// than LookupItem fails with an InvalidCastException.
        /// </summary>
        private static async Task FromDataReaderAsync<TLookupItem>(List<TLookupItem> list, DbDataReader reader) where TLookupItem : ILookupItem
        {
            while (await reader.ReadAsync())
            {
                // Columns are read by position, matching the order in LookupItemDdl; a null in any
                // column except ParentId makes the typed getter throw.
                var lookup = new LookupItem
                {
                    Id = reader.GetGuid(0),
                    SysCode = reader.GetString(1),
                    Code = reader.GetString(2),
                    Description = reader.GetString(3),
                    Rank = reader.GetInt32(4),
                    Type = reader.GetString(5),
                    ParentId = reader.GetNullableGuid(6),
                    IsDeleted = reader.GetBoolean(7),
                    IsNew = reader.GetBoolean(8)
                };
                list.Add((TLookupItem)(object)lookup);
            }
        }

        private static List<LookupItem> FromDataReader(IDataReader reader)
        {
            var lookupItems = new List<LookupItem>();
            while (reader.Read())
            {
                var lookup = new LookupItem
                {
                    Id = reader.GetGuid(0),
                    SysCode = reader.GetString(1),
                    Code = reader.GetString(2),
                    Description = reader.GetString(3),
                    Rank = reader.GetInt32(4),
                    Type = reader.GetString(5),
                    ParentId = reader.GetNullableGuid(6),
                    IsDeleted = reader.GetBoolean(7),
                    IsNew = reader.GetBoolean(8)
                };
                lookupItems.Add(lookup);
            }

            return lookupItems;
        }

        /// <summary>
        /// Asynchronously returns all look ups in the local database.
        /// </summary>
        public async ValueTask<List<LookupItem>> GetAllAsync()
        {
            // The cached list itself is returned, so callers that change it change what every
            // later read sees.
            if (_cache != null)
            {
                return _cache;
            }
            await using var command = _connection.CreateCommand();
            // select * relies on the column order in the DDL, which both readers depend on.
            command.CommandText = "select * from LookupItem;";
            await using var reader = await command.ExecuteReaderAsync();
            var list = new List<LookupItem>();
            await FromDataReaderAsync(list, reader);
            _cache = list;
            return list;
        }

        /// <summary>
        /// Gets a list of the subtype given a KnownPicklist (or a strongly typed enum value)
        /// </summary>
        /// <param name="picklist">The picklist source to use.</param>
        /// <typeparam name="TLookupItem">Type of item to return in the list.</typeparam>
        public Task<List<TLookupItem>> GetAllAsync<TLookupItem>(KnownPicklist picklist) where TLookupItem : ILookupItem
        {
            return GetAllAsync<TLookupItem>(picklist.Source);
        }

        /// <summary>
        /// Gets a list of lookup items given a KnownPicklist (or a strongly typed enum value)
        /// </summary>
        /// <param name="picklist">The picklist source to use.</param>
        public Task<List<LookupItem>> GetAllAsync(KnownPicklist picklist)
        {
            return GetAllAsync(picklist.Source);
        }

        /// <summary>
        /// Gets a list of lookup items given a picklist source string
        /// </summary>
        /// <param name="type">The picklist source to use.</param>
        public Task<List<LookupItem>> GetAllAsync(string type)
        {
            return GetAllAsync<LookupItem>(type);
        }

        /// <summary>
        /// Gets a list of a particular type of lookup (e.g. a monitor session) given a picklist source string.
        /// </summary>
        /// <param name="type">The picklist source to use.</param>
        /// <typeparam name="TLookupItem">Type of item to return in the list.</typeparam>
        public async Task<List<TLookupItem>> GetAllAsync<TLookupItem>(string type) where TLookupItem : ILookupItem
        {
            // Type is compared ignoring case, and the Cast fails whenever TLookupItem is not
            // LookupItem.
            return (await GetAllAsync())
                .Where(l => l.Type.Equals(type, StringComparison.OrdinalIgnoreCase))
                .Cast<TLookupItem>().ToList();
        }

        /// <summary>
        /// Synchronously gets a list of the subtype given a KnownPicklist (or a strongly typed enum value)
        /// </summary>
        /// <param name="picklist">The picklist source to use.</param>
        public List<LookupItem> GetAll(KnownPicklist picklist)
        {
            return GetAll(picklist.Source);
        }

        /// <summary>
        /// Synchronously gets all items from the table
        /// </summary>
        public List<LookupItem> GetAll()
        {
            // The sync and async readers share the same cache, so whichever runs first fills it
            // for both.
            if (_cache != null)
            {
                return _cache;
            }
            using var command = _connection.CreateCommand();
            command.CommandText = "select * from LookupItem;";
            using var reader = command.ExecuteReader();
            var lookupItems = FromDataReader(reader);
            _cache = lookupItems;
            return lookupItems;
        }
        
        /// <summary>
        /// Synchronously gets a list of a particular type of lookup (e.g. a monitor session) given a picklist source string.
        /// </summary>
        /// <param name="type">The picklist source to use.</param>
        public List<LookupItem> GetAll(string type)
        {
            // A row with a null Type would throw here when Equals is called on it.
            return GetAll().Where(l => l.Type.Equals(type, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Gets a lookup item with the specified id. If not found, returns null.
        /// </summary>
        /// <param name="id">Id to query.</param>
        public async Task<LookupItem> GetAsync(Guid id)
        {
            // If duplicate Ids exist, the first row in read order is the one returned.
            return (await GetAllAsync()).FirstOrDefault(l => l.Id == id);
        }

        /// <summary>
        /// Returns a lookup item given a picklist (e.g. KnownPicklist.AreaType) and sysCode, e.g. "GROUND".
        /// </summary>
        /// <param name="knownPicklist">The picklist to query.</param>
        /// <param name="sysCode">The 'SysCode' column to query.</param>
        public async Task<LookupItem> GetAsync(KnownPicklist knownPicklist, string sysCode)
        {
            // Both Type and SysCode are matched ignoring case; for example "ground" finds SysCode
            // "GROUND".
            return (await GetAllAsync())
                .FirstOrDefault(l=>l.Type.Equals(knownPicklist.Source, StringComparison.OrdinalIgnoreCase)
                    && l.SysCode.Equals(sysCode, StringComparison.OrdinalIgnoreCase));
        }

        public LookupItem Get(KnownPicklist knownPicklist, string sysCode)
        {
            return GetAll()
                .FirstOrDefault(l=>l.Type.Equals(knownPicklist.Source, StringComparison.OrdinalIgnoreCase)
                                   && l.SysCode.Equals(sysCode, StringComparison.OrdinalIgnoreCase));
        }

        public LookupItem Get(Guid id)
        {
            return GetAll().FirstOrDefault(l=>l.Id == id);
        }
    }
}
