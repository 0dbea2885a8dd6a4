/*
 * Stores connection settings in three SQLite tables, Connection, ConnectionCredentials and
 * LocalDatabase, which are linked by ConnectionId. The create methods build the tables,
 * AddIndexConstraintsAsync adds case-insensitive unique indexes to tables that already exist, and
 * CleanUpDuplicates removes rows whose Ids differ only by letter case. GetAll reads all three
 * tables and nests credentials and local databases under their Connection, decrypting passwords.
 * InsertOrUpdate writes a Connection and its children in one transaction, encrypting the password.
 * Delete and SetDefault each act on one connection by Id through a single command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Data;
using Cyvotro.Common.Extensions.Object;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.DataAccessors;

public class ConnectionDataAccessor : ICreateTables
{
    private readonly MobileDatabaseConnection _connection;
    /// <summary>
    /// InsertOrUpdate uses this to encrypt Password before storing it in EncryptedPassword, and
    /// GetAll uses it to decrypt the value again; each accessor builds its own instance.
    /// </summary>
    private readonly IEncryptionService _encryptionService;
    /// <summary>
    /// All of these unique indexes compare case-insensitively, so under the last one a connection
    /// named "Main" and one named "main" collide. The statements run one after another, so an index
    /// created before a failing statement stays in place.
    /// </summary>
    private const string ConstraintsForExistingDatabasesDdl = "CREATE UNIQUE INDEX IF NOT EXISTS idx_unique_localdb_name ON 'LocalDatabase' ('ConnectionId' COLLATE NOCASE, 'Name' COLLATE NOCASE);\r\n" +
                                                              "CREATE UNIQUE INDEX IF NOT EXISTS idx_unique_localdb_path ON 'LocalDatabase' ('Path' COLLATE NOCASE);\r\n" +
                                                              "CREATE UNIQUE INDEX IF NOT EXISTS idx_unique_credentials ON 'ConnectionCredentials' ('ConnectionId' COLLATE NOCASE);\r\n" +
                                                              "CREATE UNIQUE INDEX IF NOT EXISTS idx_unique_connection_name ON 'Connection' ('Name' COLLATE NOCASE);";
    /// <summary>
    /// Name has no NOCASE, so the inline UNIQUE('ConnectionId','Name') lets "Db" and "db" exist
    /// under one connection, while idx_unique_localdb_name rejects that pair once it is added. The
    /// column order here fixes the ordinals that GetAll reads after select *.
    /// </summary>
    private const string LocalDatabaseDdl = "CREATE TABLE IF NOT EXISTS 'LocalDatabase' (\r\n" +
                                            "'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n" +
                                            "'ConnectionId' varchar(36) COLLATE NOCASE ,\r\n" +
                                            "'Name' varchar ,\r\n" +
                                            "'Path' varchar UNIQUE COLLATE NOCASE ,\r\n" +
                                            "'CheckedOutId' varchar(36) COLLATE NOCASE ,\r\n" +
                                            "'CheckedOut' integer ,\r\n" +
                                            "'CheckOutDate' datetime ,\r\n" +
                                            "'AccessToken' varchar ,\r\n" +
                                            "'AccessTokenExpiration' datetime ,\r\n" +
                                            "'RefreshToken' varchar ,\r\n" +
                                            "UNIQUE('ConnectionId','Name'));";
    /// <summary>
    /// ConnectionId is unique, so a connection has at most one credentials row; a REPLACE with a
    /// new Id but the same ConnectionId removes the old row.
    /// </summary>
    private const string ConnectionCredentialsDdl = "CREATE TABLE IF NOT EXISTS 'ConnectionCredentials' (\r\n" +
                                                    "'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n" +
                                                    "'ConnectionId' varchar(36) UNIQUE COLLATE NOCASE ,\r\n" +
                                                    "'UserName' varchar ,\r\n" +
                                                    "'EncryptedPassword' varchar ,\r\n" +
                                                    "'MsalToken' varchar ,\r\n" +
                                                    "'MsalTokenExpiration' datetime );";
    private const string ConnectionDdl = "CREATE TABLE IF NOT EXISTS 'Connection' (\r\n" +
                                         "'Id' varchar(36) primary key not null COLLATE NOCASE ,\r\n" +
                                         "'Name' varchar UNIQUE COLLATE NOCASE ,\r\n" +
                                         "'IsDefault' integer ,\r\n" +
                                         "'FreedomUrl' varchar ,\r\n" +
                                         "'SelectedDatabaseId' varchar(36) COLLATE NOCASE );";
    /// <summary>
    /// Each delete pairs rows whose Ids are equal ignoring case but differ byte for byte, with the
    /// other listed columns equal, and removes the all-lowercase copy. Example: for Ids "AB12" and
    /// "ab12" with the same ConnectionId and UserName, only "ab12" passes lower(a.Id) = a.Id, so
    /// only it is deleted. Plain = is never true on NULL, so rows with a NULL UserName, Name or
    /// Path never pair. In LocalDatabase a copy is removed only when its CheckedOut is 0. The
    /// NOCASE primary keys above reject such pairs on insert.
    /// </summary>
    private const string CleanUpDuplicatesDml = "delete from ConnectionCredentials where Id COLLATE BINARY in (\r\n" +
                                                "	select a.Id from ConnectionCredentials a\r\n" +
                                                "	inner join ConnectionCredentials b on a.Id != b.Id COLLATE BINARY and a.Id = b.Id COLLATE NOCASE\r\n" +
                                                "	and a.ConnectionId = b.ConnectionId COLLATE NOCASE\r\n" +
                                                "	and a.UserName = b.UserName\r\n" +
                                                "	and (a.EncryptedPassword = b.EncryptedPassword or (a.EncryptedPassword is null and b.EncryptedPassword is null))\r\n" +
                                                "	and (a.MsalToken = b.MsalToken or (a.MsalToken is null and b.MsalToken is null))\r\n" +
                                                "	and (a.MsalTokenExpiration = b.MsalTokenExpiration or (a.MsalTokenExpiration is null and b.MsalTokenExpiration is null))\r\n" +
                                                "	where lower(a.Id) = a.Id COLLATE BINARY\r\n" +
                                                ")\r\n" +
                                                "and Id COLLATE BINARY not in (\r\n" +
                                                "	select Id from LocalDatabase where CheckedOut = 1\r\n" +
                                                ");\r\n\r\n" +
                                                "delete from LocalDatabase where Id COLLATE BINARY in (\r\n" +
                                                "	select a.Id from LocalDatabase a\r\n" +
                                                "	inner join LocalDatabase b on a.Id != b.Id COLLATE BINARY and a.Id = b.Id COLLATE NOCASE\r\n" +
                                                "	and a.ConnectionId = b.ConnectionId COLLATE NOCASE\r\n" +
                                                "	and a.Name = b.Name\r\n" +
                                                "	and a.Path = b.Path\r\n" +
                                                "	and a.CheckedOut = 0\r\n" +
                                                "	where lower(a.Id) = a.Id COLLATE BINARY\r\n" +
                                                ");";
    internal ConnectionDataAccessor(MobileDatabaseConnection connection)
    {
        _connection = connection;
        _encryptionService = new EncryptionService();
    }
    /// <summary>
    /// Runs the three CREATE TABLE IF NOT EXISTS scripts in sequence. A table that already exists
    /// is left as it is, so new columns or constraints in the DDL do not reach it.
    /// CreateTablesAsync does the same asynchronously.
    /// </summary>
    public void CreateTables()
    {
        using var localDatabaseCommand = _connection.CreateCommand();
        localDatabaseCommand.CommandText = LocalDatabaseDdl;
        localDatabaseCommand.ExecuteNonQuery();
        
        using var connectionCredentialsCommand = _connection.CreateCommand();
        connectionCredentialsCommand.CommandText = ConnectionCredentialsDdl;
        connectionCredentialsCommand.ExecuteNonQuery();

        using var connectionCommand = _connection.CreateCommand();
        connectionCommand.CommandText = ConnectionDdl;
        connectionCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// This method will only be invoked when the database is first upgraded, otherwise it will be applied in the Ddl scripts
    /// </summary>
    public async Task<bool> AddIndexConstraintsAsync()
    {
        // Any exception, for example from two Connection rows named "Main" and "main" under
        // idx_unique_connection_name, makes the method return false instead of propagating.
        try
        {
            await using var command = _connection.CreateCommand();
            command.CommandText = ConstraintsForExistingDatabasesDdl;
            await command.ExecuteNonQueryAsync();
            return true;
        }
        catch
        {
            // There can be databases installed without these constrains and the script will fail
            return false;
        }
    }

    /// <summary>
    /// Runs both deletes of CleanUpDuplicatesDml in one command. Each pair it removes shares a Path
    /// or a ConnectionId, which idx_unique_localdb_path and idx_unique_credentials in
    /// AddIndexConstraintsAsync would otherwise reject.
    /// </summary>
    public async Task CleanUpDuplicates()
    {
        await using var command = _connection.CreateCommand();
        command.CommandText = CleanUpDuplicatesDml;
        await command.ExecuteNonQueryAsync();
    }
    
    public async Task CreateTablesAsync()
    {
        await using var localDatabaseCommand = _connection.CreateCommand();
        localDatabaseCommand.CommandText = LocalDatabaseDdl;
        await localDatabaseCommand.ExecuteNonQueryAsync();
        
        await using var connectionCredentialsCommand = _connection.CreateCommand();
        connectionCredentialsCommand.CommandText = ConnectionCredentialsDdl;
        await connectionCredentialsCommand.ExecuteNonQueryAsync();

        await using var connectionCommand = _connection.CreateCommand();
        connectionCommand.CommandText = ConnectionDdl;
        await connectionCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds the object graph in three passes: Connection rows first, then each credentials row
    /// attached to its owner by ConnectionId, then each LocalDatabase row appended to its owner's
    /// LocalDatabases. Every read goes by column ordinal, so the code depends on select * returning
    /// the columns in DDL order.
    /// </summary>
    public List<Connection> GetAll()
    {
        using var connectionCommand = _connection.CreateCommand();
        connectionCommand.CommandText = "select * from Connection;";
        using var connectionReader = connectionCommand.ExecuteReader();
        var connections = FromDataReader(connectionReader);
        // Ids that differ only by letter case parse to the same Guid, and ToDictionary then throws
        // on the duplicate key.
        var connectionLookup = connections.ToDictionary(c => c.Id);

        using var credentialsCommand = _connection.CreateCommand();
        credentialsCommand.CommandText = "select * from ConnectionCredentials;";
        using var credentialsReader = credentialsCommand.ExecuteReader();
        // If several credentials rows share a ConnectionId, each one overwrites the previous, so
        // the owner ends up with the last one read.
        while (credentialsReader.Read())
        {
            var credential = new ConnectionCredentials
            {
                Id = credentialsReader.GetGuid(0),
                ConnectionId = credentialsReader.GetGuid(1),
                UserName = credentialsReader.GetString(2),
                Password = credentialsReader.IsDBNull(3)
                    ? null
                    : _encryptionService.Decrypt(credentialsReader.GetString(3)),
                MsalToken = credentialsReader.GetStringOrDefault(4),
                MsalTokenExpiration = credentialsReader.GetNullableDateTime(5),
            };
            // A credentials or LocalDatabase row whose ConnectionId has no matching Connection
            // is skipped.
            if (connectionLookup.TryGetValue(credential.ConnectionId, out var owner))
                owner.Credentials = credential;
        }

        using var localDatabaseCommand = _connection.CreateCommand();
        localDatabaseCommand.CommandText = "select * from LocalDatabase;";
        using var databaseReader = localDatabaseCommand.ExecuteReader();
        while (databaseReader.Read())
        {
            var database = new LocalDatabase
            {
                Id = databaseReader.GetGuid(0),
                ConnectionId = databaseReader.GetGuid(1),
                Name = databaseReader.GetString(2),
                Path = databaseReader.GetStringOrDefault(3),
                CheckedOutId = databaseReader.GetNullableGuid(4),
                CheckedOut = databaseReader.GetBoolean(5),
                CheckOutDate = databaseReader.GetDateTime(6),
                AccessToken = databaseReader.GetStringOrDefault(7),
                AccessTokenExpiration = databaseReader.GetNullableDateTime(8),
                RefreshToken = databaseReader.GetStringOrDefault(9),
            };
            if (!connectionLookup.TryGetValue(database.ConnectionId, out var connection)) continue;
            (connection.LocalDatabases ??= new List<LocalDatabase>()).Add(database);

            // SelectedDatabase is assigned only when a row with that Id belongs to this same
            // connection; otherwise it is not set here, while SelectedDatabaseId still holds the
            // stored value.
            if (connection.SelectedDatabaseId == database.Id)
            {
                connection.SelectedDatabase = database;
            }
        }
        return connections;
    }
    /// <summary>
    /// Writes the connection, its credentials and its local databases in one transaction. If any
    /// command throws, the transaction is disposed without Commit and none of the writes are kept.
    /// REPLACE deletes any row that clashes on a key or unique column and then inserts, so saving a
    /// new Id named "main" while "Main" exists under another Id removes that other row.
    /// </summary>
    public void InsertOrUpdate(Connection connection)
    {
        _connection.Connection.Open();
        using var transaction = _connection.Connection.BeginTransaction();

        using var connectionCommand = _connection.CreateCommand();
        connectionCommand.CommandText = "REPLACE INTO Connection (Id, Name, IsDefault, FreedomUrl, SelectedDatabaseId) VALUES (@Id, @Name, @IsDefault, @FreedomUrl, @SelectedDatabaseId);";
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command's Transaction is set; the two helper overloads set it
        // from the transaction they receive.
        connectionCommand.Transaction = transaction;
        
        var idParameter = connectionCommand.CreateParameter();
        idParameter.ParameterName = "@Id";
        idParameter.Value = connection.Id;
        connectionCommand.Parameters.Add(idParameter);
        
        var nameParameter = connectionCommand.CreateParameter();
        nameParameter.ParameterName = "@Name";
        nameParameter.Value = connection.Name;
        connectionCommand.Parameters.Add(nameParameter);
        
        var isDefaultParameter = connectionCommand.CreateParameter();
        isDefaultParameter.ParameterName = "@IsDefault";
        isDefaultParameter.Value = connection.IsDefault;
        connectionCommand.Parameters.Add(isDefaultParameter);
        
        var freedomUrlParameter = connectionCommand.CreateParameter();
        freedomUrlParameter.ParameterName = "@FreedomUrl";
        freedomUrlParameter.Value = connection.FreedomUrl.AsDbNull();
        connectionCommand.Parameters.Add(freedomUrlParameter);
        
        var databaseIdParameter = connectionCommand.CreateParameter();
        databaseIdParameter.ParameterName = "@SelectedDatabaseId";
        databaseIdParameter.Value = connection.SelectedDatabaseId;
        connectionCommand.Parameters.Add(databaseIdParameter);

        connectionCommand.ExecuteNonQuery();
        
        // A connection with no credentials keeps the credentials row it has, if any.
        this.InsertOrUpdate(connection.Credentials, transaction);
        // Local databases that are not in the list are not deleted, so their rows stay until
        // Delete removes the whole connection.
        this.InsertOrUpdate(connection.LocalDatabases, transaction);
        
        transaction.Commit();
    }

    /// <summary>
    /// Replaces the single credentials row for the connection; because ConnectionId is unique, a
    /// new Id for the same connection swaps out the old row. The password is encrypted just before
    /// binding and is the only value changed on write.
    /// </summary>
    private void InsertOrUpdate(ConnectionCredentials credentials, SqliteTransaction transaction)
    {
        if (credentials == null) return;
        using var command = _connection.CreateCommand();
        command.CommandText = "REPLACE INTO ConnectionCredentials (Id, ConnectionId, UserName, EncryptedPassword, MsalToken, MsalTokenExpiration) VALUES (@Id, @ConnectionId, @UserName, @EncryptedPassword, @MsalToken, @MsalTokenExpiration);";
        command.Transaction = transaction;
        command.AddParameter("@Id", credentials.Id);
        command.AddParameter("@ConnectionId", credentials.ConnectionId);
        command.AddParameter("@UserName", credentials.UserName);
        command.AddParameter("@EncryptedPassword", _encryptionService.Encrypt(credentials.Password));
        command.AddParameter("@MsalToken", credentials.MsalToken);
        command.AddParameter("@MsalTokenExpiration", credentials.MsalTokenExpiration);

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Prepares one command and its parameters once, then rebinds the values and runs the command
    /// for each database, all inside the caller's transaction. Path is unique ignoring case, so
    /// writing a database whose Path matches another row's deletes that other row, even when it
    /// belongs to a different connection.
    /// </summary>
    private void InsertOrUpdate(List<LocalDatabase> localDatabases, SqliteTransaction transaction)
    {
        // A null or empty list writes nothing and leaves existing LocalDatabase rows untouched.
        if (localDatabases == null || !localDatabases.Any()) return;
        
        using var command = _connection.CreateCommand();
        command.CommandText = "REPLACE INTO LocalDatabase " +
                              "(Id, ConnectionId, Name, Path, CheckedOutId, CheckedOut, CheckOutDate, AccessToken, AccessTokenExpiration, RefreshToken) " +
                              "VALUES (@Id, @ConnectionId, @Name, @Path, @CheckedOutId, @CheckedOut, @CheckOutDate, @AccessToken, @AccessTokenExpiration, @RefreshToken);";
        command.Transaction = transaction;
        var idParameter = command.AddParameter("@Id");
        var localDbIdParameter = command.AddParameter("@ConnectionId");
        var nameParameter = command.AddParameter("@Name");
        var pathParameter = command.AddParameter("@Path");
        var checkedOutDbIdParameter = command.AddParameter("@CheckedOutId");
        var checkedOutParameter = command.AddParameter("@CheckedOut");
        var chkOutParameter = command.AddParameter("@CheckOutDate");
        var accessTokenParameter = command.AddParameter("@AccessToken");
        var accessTokenExpirationParameter = command.AddParameter("@AccessTokenExpiration");
        var refreshTokenParameter = command.AddParameter("@RefreshToken");

        foreach (var localDatabase in localDatabases)
        {
            idParameter.Value = localDatabase.Id;
            localDbIdParameter.Value = localDatabase.ConnectionId;
            nameParameter.Value = localDatabase.Name;
            pathParameter.Value = localDatabase.Path;
            checkedOutDbIdParameter.Value = localDatabase.CheckedOutId.AsDbNull();
            checkedOutParameter.Value = localDatabase.CheckedOut;
            chkOutParameter.Value = localDatabase.CheckOutDate;
            accessTokenParameter.Value = localDatabase.AccessToken.AsDbNull();
            accessTokenExpirationParameter.Value = localDatabase.AccessTokenExpiration.AsDbNull();
            refreshTokenParameter.Value = localDatabase.RefreshToken.AsDbNull();

            command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Removes the connection together with every LocalDatabase and credentials row carrying its
    /// Id, using three statements in one command.
    /// </summary>
    public void Delete(Connection connectionSetting)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "delete from Connection where Id = @connectionId; " +
                              "delete from LocalDatabase where ConnectionId = @connectionId; " +
                              "delete from ConnectionCredentials where ConnectionId = @connectionId;";
        var ddlParameter = command.CreateParameter();
        ddlParameter.ParameterName = "@connectionId";
        ddlParameter.Value = connectionSetting.Id;
        command.Parameters.Add(ddlParameter);
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Sets the flag on the passed object, then a single UPDATE writes 1 for the matching Id and 0
    /// for every other row, so at most one stored connection is the default. Other Connection
    /// objects that are already loaded keep their old IsDefault.
    /// </summary>
    public void SetDefault(Connection connectionSetting)
    {
        connectionSetting.IsDefault = true;
        using var command = _connection.CreateCommand();
        command.CommandText =  "update Connection set IsDefault = iif(Id = @connectionId, 1, 0);";
        var ddlParameter = command.CreateParameter();
        ddlParameter.ParameterName = "@connectionId";
        ddlParameter.Value = connectionSetting.Id;
        command.Parameters.Add(ddlParameter);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps Connection rows by ordinal as Id, Name, IsDefault, FreedomUrl and SelectedDatabaseId.
    /// Credentials and LocalDatabases are left for GetAll to attach.
    /// </summary>
    private static List<Connection> FromDataReader(IDataReader reader)
    {
        var connections = new List<Connection>();
        while (reader.Read())
        {
            var connection = new Connection()
            {
                Id = reader.GetGuid(0),
                Name = reader.GetString(1),
                IsDefault = reader.GetBoolean(2),
                FreedomUrl = reader.GetStringOrDefault(3),
                SelectedDatabaseId = reader.GetGuid(4),
            };
            connections.Add(connection);
        }
        return connections;
    }
}
