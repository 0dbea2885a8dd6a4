/*
 * Stores TechSignoff records (a tech id, a signing date and a signature blob) in a SQLite table.
 * CreateTablesAsync creates the table if absent, InsertAsync writes one signoff, and GetAllAsync
 * returns all rows mapped through FromDataReader. Each call builds its own command on the shared
 * MobileDatabaseConnection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class TechSignoffDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;

        /// <summary>
        /// Id is the primary key and NOT NULL, so inserting a second signoff with an existing Id
        /// fails.
        /// </summary>
        private const string TechSignoffDdl = @"CREATE TABLE IF NOT EXISTS 'TechSignoff' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'TechId' varchar(36) COLLATE NOCASE ,
'DateSigned' datetime ,
'Signature' blob );";


        internal TechSignoffDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = TechSignoffDdl; //Create TechSignoff if it does not exist
            await command.ExecuteNonQueryAsync();
        }

        public async Task<List<TechSignoff>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"select * from TechSignoff;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReader(reader);
        }

        /// <summary>
        /// Reads by ordinal: 0 Id, 1 TechId, 2 DateSigned, 3 Signature, the DDL order returned by
        /// select *. Only Signature goes through an OrDefault getter. TechId and DateSigned are
        /// read with no NULL check.
        /// </summary>
        private static async Task<List<TechSignoff>> FromDataReader(DbDataReader reader)
        {
            var result = new List<TechSignoff>();
            while (await reader.ReadAsync())
            {
                var tag = new TechSignoff
                {
                    Id = reader.GetGuid(0),
                    TechId = reader.GetGuid(1),
                    DateSigned = reader.GetDateTime(2),
                    Signature = reader.GetByteArrayOrDefault(3),
                };
                result.Add(tag);
            }

            return result;
        }

        public async Task InsertAsync(TechSignoff techSignoff)
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = @"INSERT INTO TechSignoff (Id, TechId, DateSigned, Signature) VALUES (@Id, @TechId, @DateSigned, @Signature);";
            // Unlike the SuspectTag insert, the parameters here are added through the AddParameter
            // extension rather than being built by hand.
            command.AddParameter("@Id", techSignoff.Id);
            command.AddParameter("@TechId", techSignoff.TechId);
            command.AddParameter("@DateSigned", techSignoff.DateSigned);
            command.AddParameter("@Signature", techSignoff.Signature);
            await command.ExecuteNonQueryAsync();

        }


    }
}
