/*
 * Keeps ChateauUser records in a single local SQL table. CreateTablesAsync creates the table,
 * InsertAllAsync writes a batch inside one transaction, and DeleteAllAsync empties it. The readers
 * return every user sorted by first and last name, or one user by Id. The async and sync readers
 * map rows by the same column positions, and Get repeats that mapping inline, so all three must
 * change together with the DDL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Core;
using Cyvotro.Common.Extensions.Data;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class ChateauUserDataAccessor : ICreateTables
    {
        private readonly MobileDatabaseConnection _connection;
        /// <summary>
        /// Id uses COLLATE NOCASE, so comparisons on it ignore letter case. Active is stored as an
        /// integer and read back with GetBoolean. As with the other tables, IF NOT EXISTS leaves
        /// the columns of an existing table untouched.
        /// </summary>
        private const string ChateauUserDdl = @"CREATE TABLE IF NOT EXISTS 'ChateauUser' (
'Id' varchar(36) primary key not null COLLATE NOCASE ,
'FirstName' varchar ,
'LastName' varchar ,
'Email' varchar ,
'Birthdate' datetime ,
'UserName' varchar ,
'OGIExpFirstInspectionDate' datetime ,
'OGIExpNumInspections' integer ,
'Password' varchar ,
'Active' integer ,
'Roles' varchar ,
'Certifications' varchar );";

        internal ChateauUserDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }

        public async Task CreateTablesAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = ChateauUserDdl;
            await command.ExecuteNonQueryAsync();
        }

        public async Task InsertAllAsync(IEnumerable<ChateauUser> chateauUsers)
        {
            // BeginTransaction needs an open connection, so the connection is opened first.
            await _connection.OpenAsync();
            // All inserts share this transaction. If any row fails, for example on a duplicate Id,
            // the exception skips Commit, and disposing the uncommitted transaction rolls back
            // every row already inserted in this call.
            await using var transaction = _connection.Connection.BeginTransaction();
            await using var command = _connection.CreateCommand();

            command.CommandText =
                "INSERT INTO ChateauUser (Id, FirstName, LastName, Email, Birthdate, UserName, OGIExpFirstInspectionDate, OGIExpNumInspections, Password, Active, Roles, Certifications) VALUES (@Id, @FirstName, @LastName, @Email, @Birthdate, @UserName, @OGIExpFirstInspectionDate, @OGIExpNumInspections, @Password, @Active, @Roles, @Certifications);";
            // The command must carry the transaction so that its inserts belong to it.
            command.Transaction = transaction;

            // The twelve parameters are created once and kept in locals. The loop only reassigns
            // their Values, so one command serves every row.
            var id = command.CreateParameter();
            id.ParameterName = "@Id";
            command.Parameters.Add(id);

            var firstName = command.CreateParameter();
            firstName.ParameterName = "@FirstName";
            command.Parameters.Add(firstName);

            var lastName = command.CreateParameter();
            lastName.ParameterName = "@LastName";
            command.Parameters.Add(lastName);

            var email = command.CreateParameter();
            email.ParameterName = "@Email";
            command.Parameters.Add(email);

            var birthdate = command.CreateParameter();
            birthdate.ParameterName = "@Birthdate";
            command.Parameters.Add(birthdate);

            var userName = command.CreateParameter();
            userName.ParameterName = "@UserName";
            command.Parameters.Add(userName);

            var ogiExpFirstInspectionDate = command.CreateParameter();
            ogiExpFirstInspectionDate.ParameterName = "@OGIExpFirstInspectionDate";
            command.Parameters.Add(ogiExpFirstInspectionDate);

            var ogiExpNumInspections = command.CreateParameter();
            ogiExpNumInspections.ParameterName = "@OGIExpNumInspections";
            command.Parameters.Add(ogiExpNumInspections);

            var password = command.CreateParameter();
            password.ParameterName = "@Password";
            command.Parameters.Add(password);

            var active = command.CreateParameter();
            active.ParameterName = "@Active";
            command.Parameters.Add(active);

            var roles = command.CreateParameter();
            roles.ParameterName = "@Roles";
            command.Parameters.Add(roles);

            var certifications = command.CreateParameter();
            certifications.ParameterName = "@Certifications";
            command.Parameters.Add(certifications);
            
            // An empty sequence runs no inserts and commits an empty transaction. Id, FirstName,
            // LastName, UserName and Active are assigned without a DBNull fallback, so those
            // fields are expected to be set. The other fields turn null into DBNull.Value to store
            // SQL NULL.
            foreach (var techUser in chateauUsers)
            {
                id.Value = techUser.Id;
                firstName.Value = techUser.FirstName;
                lastName.Value = techUser.LastName;
                email.Value = (object?)techUser.Email ?? System.DBNull.Value;
                birthdate.Value = (object?)techUser.Birthdate ?? System.DBNull.Value;
                userName.Value = techUser.UserName;
                ogiExpFirstInspectionDate.Value = (object?)techUser.OGIExpFirstInspectionDate ?? System.DBNull.Value;
                ogiExpNumInspections.Value = (object?)techUser.OGIExpNumInspections ?? System.DBNull.Value;
                password.Value = (object?)techUser.Password ?? System.DBNull.Value;
                active.Value = techUser.Active;
                roles.Value = (object?)techUser.Roles ?? System.DBNull.Value;
                certifications.Value = (object?)techUser.Certifications ?? System.DBNull.Value;
                await command.ExecuteNonQueryAsync();
            }
            
            // Commit is reached only after every row has succeeded, and it makes the whole batch
            // visible at once.
            transaction.Commit();
        }

        public async Task<List<ChateauUser>> GetAllAsync()
        {
            await using var command = _connection.CreateCommand();
            // FirstName and LastName declare no collation, so they sort by the default binary
            // comparison and letter case affects the order.
            command.CommandText = "select * from ChateauUser order by FirstName, LastName;";
            await using var reader = await command.ExecuteReaderAsync();
            return await FromDataReaderAsync(reader);
        }

        /// <summary>
        /// Runs the same query and ordering as GetAllAsync without awaiting, and maps the rows with
        /// FromDataReader.
        /// </summary>
        public List<ChateauUser> GetAll()
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "select * from ChateauUser order by FirstName, LastName;";
            using var reader = command.ExecuteReader();
            return FromDataReader(reader);
        }

        /// <summary>
        /// Removes every row but keeps the table, and runs outside any transaction.
        /// </summary>
        public async Task DeleteAllAsync()
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = "delete from ChateauUser;";
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Ordinals 0 to 11 follow the DDL column order that select * returns. An empty result
        /// gives an empty list.
        /// </summary>
        static async Task<List<ChateauUser>> FromDataReaderAsync(DbDataReader reader)
        {
            var chateauUsers = new List<ChateauUser>();

            while (await reader.ReadAsync())
            {
                // FirstName, LastName and UserName are read with GetString, which throws on
                // NULL, while Email, Password, Roles and Certifications tolerate NULL.
                var user = new ChateauUser
                {
                    Id = reader.GetGuid(0),
                    FirstName = reader.GetString(1),
                    LastName = reader.GetString(2),
                    Email = reader.GetStringOrDefault(3),
                    Birthdate = reader.GetNullableDateTime(4),
                    UserName = reader.GetString(5),
                    OGIExpFirstInspectionDate = reader.GetNullableDateTime(6),
                    OGIExpNumInspections = reader.GetNullableInt32(7),
                    Password = reader.GetStringOrDefault(8),
                    Active = reader.GetBoolean(9),
                    Roles = reader.GetStringOrDefault(10),
                    Certifications = reader.GetStringOrDefault(11),
                };

                chateauUsers.Add(user);
            }

            return chateauUsers;
        }

        /// <summary>
        /// Applies the same mapping as FromDataReaderAsync but uses the blocking Read. Any edit to
        /// one must be copied to the other and to Get.
        /// </summary>
        static List<ChateauUser> FromDataReader(DbDataReader reader)
        {
            var chateauUsers = new List<ChateauUser>();

            while (reader.Read())
            {
                var user = new ChateauUser
                {
                    Id = reader.GetGuid(0),
                    FirstName = reader.GetString(1),
                    LastName = reader.GetString(2),
                    Email = reader.GetStringOrDefault(3),
                    Birthdate = reader.GetNullableDateTime(4),
                    UserName = reader.GetString(5),
                    OGIExpFirstInspectionDate = reader.GetNullableDateTime(6),
                    OGIExpNumInspections = reader.GetNullableInt32(7),
                    Password = reader.GetStringOrDefault(8),
                    Active = reader.GetBoolean(9),
                    Roles = reader.GetStringOrDefault(10),
                    Certifications = reader.GetStringOrDefault(11),
                };

                chateauUsers.Add(user);
            }

            return chateauUsers;
        }

        /// <summary>
        /// Returns null when no row matches. Id is the primary key, so at most one row can match,
        /// and NOCASE makes the match ignore letter case in the stored Guid text.
        /// </summary>
        public ChateauUser? Get(Guid techId)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "select * from ChateauUser where Id = @techId;";
            command.AddParameter("@techId", techId);
            using var reader = command.ExecuteReader();

            if (!reader.Read())
                return null;

            // Repeats the row mapping of the two FromDataReader methods for the single row read
            // here.
            var user = new ChateauUser
            {
                Id = reader.GetGuid(0),
                FirstName = reader.GetString(1),
                LastName = reader.GetString(2),
                Email = reader.GetStringOrDefault(3),
                Birthdate = reader.GetNullableDateTime(4),
                UserName = reader.GetString(5),
                OGIExpFirstInspectionDate = reader.GetNullableDateTime(6),
                OGIExpNumInspections = reader.GetNullableInt32(7),
                Password = reader.GetStringOrDefault(8),
                Active = reader.GetBoolean(9),
                Roles = reader.GetStringOrDefault(10),
                Certifications = reader.GetStringOrDefault(11),
            };

            return user;
        }
    }
}
