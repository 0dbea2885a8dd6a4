/*
 * Checks the data accessor for saved connections against a real SQLite master file in a temporary
 * folder. Each test builds connections with NewConnection, saves them with InsertOrUpdate and
 * reads them back with GetAll, checking credentials, local databases, the selected database and
 * IsValid. A fresh folder and tables are made for every test and removed in Dispose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;
using Xunit;

namespace Freedom.Tests.Data
{
    /// <summary>
    /// The master database of saved connections on a real SQLite file.
    /// </summary>
    public sealed class ConnectionDatabaseTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance, so tests share no database file; Dispose deletes it.
        /// </summary>
        private readonly TempFolder _folder = new TempFolder();
        private readonly ConnectionDataAccessor _connections;

        public ConnectionDatabaseTests()
        {
            // Both the synchronous and the asynchronous table creation are called in a row, so
            // running one after the other has to work on the same file.
            _connections = _folder.GetConnectionDatabase().Connections;
            // As the connection manager and the app's start-up both do.
            _connections.CreateTables();
            _connections.CreateTablesAsync().GetAwaiter().GetResult();
        }

        public void Dispose() => _folder.Dispose();

        [Fact]
        public void Connection_WithCredentials_IsStoredWithEncryptedPassword_AndReadsBack()
        {
            var connection = NewConnection("Site A", withDatabase: true);
            connection.Credentials.MsalTokenExpiration = new DateTime(2026, 5, 1, 12, 0, 0);

            _connections.InsertOrUpdate(connection);

            // Reads the raw column straight from the master connection, so the password must be
            // neither empty nor stored as plain text.
            using (var command = _folder.MasterConnection.CreateCommand())
            {
                command.CommandText = "select EncryptedPassword from ConnectionCredentials;";
                var stored = (string)command.ExecuteScalar();
                Assert.False(string.IsNullOrEmpty(stored));
                Assert.DoesNotContain("s3cret!", stored);
            }
            var read = Assert.Single(_connections.GetAll());
            Assert.Equal("Site A", read.Name);
            Assert.Equal("http://127.0.0.1:5000/", read.FreedomUrl);
            Assert.Equal("tech1", read.Credentials.UserName);
            // GetAll decrypts the password again on reading.
            Assert.Equal("s3cret!", read.Credentials.Password);
            Assert.Equal(new DateTime(2026, 5, 1, 12, 0, 0), read.Credentials.MsalTokenExpiration);
            Assert.Equal("main.sqlite", read.SelectedDatabase.Name);
            // The selected database has to be the very instance held in the local databases list,
            // not a separate object.
            Assert.Same(read.SelectedDatabase, read.LocalDatabases.Single());
            Assert.True(read.IsValid);
        }

        [Fact]
        public void Connection_SavedAgainUnderSameId_KeepsOneCredentialsRow_AndTheNewSelection()
        {
            var connection = NewConnection("Site A", withDatabase: true);
            _connections.InsertOrUpdate(connection);
            var second = new LocalDatabase { Id = Guid.NewGuid(), ConnectionId = connection.Id, Name = "second.sqlite", Path = _folder.Path + "/second.sqlite" };
            connection.LocalDatabases.Add(second);
            connection.SelectedDatabase = second;
            connection.Credentials.Password = "changed";

            // A second save under the same id must update the credentials row rather than add a
            // second one, and it also stores the added database and the new selection.
            _connections.InsertOrUpdate(connection);

            var read = Assert.Single(_connections.GetAll());
            Assert.Equal("changed", read.Credentials.Password);
            Assert.Equal(2, read.LocalDatabases.Count);
            Assert.Equal(second.Id, read.SelectedDatabase.Id);
        }

        /// <summary>
        /// Each case drops one of the two parts a connection needs: the local database, or the
        /// credentials.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void Connection_WithoutLocalDatabaseOrCredentials_IsSavedButNotValidForStartUp(bool withDatabase, bool withCredentials)
        {
            var connection = NewConnection("Site B", withDatabase);
            if (!withCredentials)
            {
                connection.Credentials = null;
            }
            _connections.InsertOrUpdate(connection);

            var read = Assert.Single(_connections.GetAll());
            Assert.Equal(withDatabase, read.LocalDatabases.Any());
            Assert.Equal(withCredentials, read.Credentials != null);
            // Saving still works, but the connection must not count as valid for start-up.
            Assert.False(read.IsValid);
        }

        [Fact]
        public void Connection_SavedAgainUnderAnotherId_StillLoads()
        {
            _connections.InsertOrUpdate(NewConnection("Site A", withDatabase: true));
            var replacement = NewConnection("Site A", withDatabase: true);

            // The second connection has the same name but a new id. Only one connection must load
            // afterwards, and it is the replacement.
            _connections.InsertOrUpdate(replacement);

            Assert.Equal(replacement.Id, Assert.Single(_connections.GetAll()).Id);
        }

        /// <summary>
        /// Always gives credentials for one user. With withDatabase it also adds one local
        /// database, checked out today in the test folder, and selects it.
        /// </summary>
        private Connection NewConnection(string name, bool withDatabase)
        {
            var id = Guid.NewGuid();
            var connection = new Connection
            {
                Id = id,
                Name = name,
                IsDefault = true,
                FreedomUrl = "http://127.0.0.1:5000/",
                Credentials = new ConnectionCredentials { Id = Guid.NewGuid(), ConnectionId = id, UserName = "tech1", Password = "s3cret!" },
            };
            if (withDatabase)
            {
                var database = new LocalDatabase { Id = Guid.NewGuid(), ConnectionId = id, Name = "main.sqlite", Path = _folder.Path + "/main.sqlite", CheckOutDate = DateTime.Today };
                connection.LocalDatabases.Add(database);
                connection.SelectedDatabase = database;
            }
            return connection;
        }
    }
}
