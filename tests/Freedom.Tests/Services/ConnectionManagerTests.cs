/*
 * Tests ConnectionManager over a TempFileManager. One test saves a profile and makes it current,
 * then checks the published DatabaseContextChangedEvent and the SQLite tables created in the
 * profile's own database and in the master database. It also checks that a new manager over the
 * same files reloads the profile, credentials included. The other test checks that saving an
 * edited copy replaces the stored profile rather than adding one, and that the default can be
 * moved. NewConnection builds unsaved profiles with fixed credentials and one database named Main,
 * and Tables lists a file's tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Implementation;
using Microsoft.Data.Sqlite;
using Prism.Events;
using Xunit;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// Connection profiles kept in the master database and the mobile database they open.
    /// </summary>
    public class ConnectionManagerTests
    {
        /// <summary>
        /// Returns a profile with only one database, which is also the selected one. The manager
        /// computes its path from the connection name and "Main", so name "Plant" gives the path
        /// for Plant/Main.
        /// </summary>
        private static Connection NewConnection(ConnectionManager manager, string name)
        {
            var connection = new Connection { Id = Guid.NewGuid(), Name = name, FreedomUrl = "http://127.0.0.1:5000/" };
            connection.Credentials = new ConnectionCredentials { Id = Guid.NewGuid(), ConnectionId = connection.Id, UserName = "ann", Password = "pw-ann" };
            var database = new LocalDatabase { Id = Guid.NewGuid(), ConnectionId = connection.Id, Name = "Main", Path = manager.GetLocalDatabasePath(name, "Main") };
            connection.LocalDatabases = new List<LocalDatabase> { database };
            connection.SelectedDatabase = database;
            return connection;
        }

        private static List<string> Tables(string path)
        {
            // Mode=ReadOnly makes Open fail rather than create an empty file when the path is
            // missing. Pooling=False releases the file handle on dispose, so the temporary folder
            // can be deleted afterwards.
            using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // sqlite_master lists every schema object, and the type filter keeps only table names.
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read())
            {
                names.Add(reader.GetString(0));
            }
            return names;
        }

        [Fact]
        public async Task SavedConnectionMadeCurrent_CreatesItsTablesAndIsTheDefaultAfterRestart()
        {
            using var files = new TempFileManager();
            var events = new EventAggregator();
            Connection published = null;
            // Keeps the last connection published, so the test can check that making a connection
            // current announces that same instance.
            events.GetEvent<DatabaseContextChangedEvent>().Subscribe(c => published = c);
            var manager = new ConnectionManager(files, events);
            var connection = NewConnection(manager, "Plant");

            manager.SaveConnectionSetting(connection);
            await manager.SetCurrentConnection(connection);

            Assert.Same(connection, published);
            Assert.NotNull(manager.GetMobileDatabase());
            Assert.Contains("ChateauUser", Tables(connection.SelectedDatabase.Path));
            // The profile is written to the master database, not to the profile's own database.
            Assert.Contains("Connection", Tables(files.MasterLocalDatabasePath));
            manager.TerminateConnection();
            // A fresh manager with a new EventAggregator can only know the profile through what
            // was stored in the master database under files.
            var restarted = new ConnectionManager(files, new EventAggregator()).CurrentConnectionSetting;
            Assert.Equal(connection.Id, restarted.Id);
            Assert.Equal("Main", restarted.SelectedDatabase.Name);
            Assert.Equal("pw-ann", restarted.Credentials.Password);
        }

        [Fact]
        public void SaveConnectionSetting_EditedCopyUpdatesTheStoredProfile()
        {
            using var files = new TempFileManager();
            var manager = new ConnectionManager(files, new EventAggregator());
            var connection = NewConnection(manager, "Plant");
            manager.SaveConnectionSetting(connection);
            var other = NewConnection(manager, "Refinery");
            manager.SaveConnectionSetting(other);

            // Takes the stored copy rather than the original object, so the save must match the
            // profile by Id. The count of 2 below shows it replaced the row instead of adding one.
            var edited = manager.GetConnectionSettings().Single(c => c.Id == connection.Id);
            edited.FreedomUrl = "http://127.0.0.1:6000/";
            manager.SaveConnectionSetting(edited);
            // Moves the default to the second profile, which GetDefaultConnectionSetting must then
            // return.
            manager.SetDefaultConnection(other);

            Assert.Equal(2, manager.GetConnectionSettings().Count);
            Assert.Equal("http://127.0.0.1:6000/", manager.GetConnectionSettings().Single(c => c.Id == connection.Id).FreedomUrl);
            Assert.Equal(other.Id, manager.GetDefaultConnectionSetting().Id);
        }
    }
}
