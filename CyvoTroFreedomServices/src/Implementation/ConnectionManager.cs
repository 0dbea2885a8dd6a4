/*
 * Keeps saved connection settings in a local SQLite master database and opens a second SQLite
 * database for whichever setting is current. The constructor creates the master database and its
 * table, then makes the default setting current. SetCurrentConnection closes the open database,
 * opens the one at the setting's selected path and, when asked, creates its tables and publishes
 * DatabaseContextChangedEvent. Other services reach the open database through GetMobileDatabase,
 * which returns null while no setting or no path is selected.
 */
using Cyvotro.Common.IO;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class ConnectionManager : IConnectionManager, IDatabaseProvider
    {
        private readonly IFileManager _fileManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Holds null when no saved setting exists at startup.
        /// </summary>
        private Connection _currentConnectionSetting;
        /// <summary>
        /// Connection and database for the current setting; Reconnect replaces both together and
        /// the terminate methods clear both together.
        /// </summary>
        private Data.Core.MobileDatabaseConnection? _currentDatabaseConnection;
        private MobileDatabase? _currentDatabase;
        
        private readonly ConnectionDatabase _connectionDatabase;

        #region Constructor

        public ConnectionManager(IFileManager fileManager, IEventAggregator eventAggregator)
        {
            _fileManager = fileManager;
            _eventAggregator = eventAggregator;
            var dir = Path.GetDirectoryName(_fileManager.MasterLocalDatabasePath);
            if (!_fileManager.DirectoryExists(dir))
            {
                _fileManager.CreateDirectory(dir);
            }

            _connectionDatabase = new ConnectionDatabase(new Data.Core.MobileDatabaseConnection(_fileManager.MasterLocalDatabasePath, Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate));

            //Make Sure the connection table exists
            _connectionDatabase.Connections.CreateTables();

            // Blocks until the default setting is applied, so the manager is usable once
            // construction returns; with no saved settings, null is passed and no database is
            // opened.
            SetCurrentConnection(GetDefaultConnectionSetting(), true).Wait();
        }

        #endregion

        public async Task ReloadConnections()
        {
            await SetCurrentConnection(GetDefaultConnectionSetting(), true);
        }

        public Connection? GetDefaultConnectionSetting()
        {
            var connections = _connectionDatabase.Connections.GetAll();
            // Picks the setting flagged default, else the first stored one, else null; e.g. with
            // three stored and none flagged, the first returned by GetAll is used.
            return connections.FirstOrDefault(s => s.IsDefault) ?? connections.FirstOrDefault();
        }

        public Connection? CurrentConnectionSetting => _currentConnectionSetting;

        /// <summary>
        /// Reconnect runs before table creation and the event, so listeners of
        /// DatabaseContextChangedEvent find the new database already open; with apply false only
        /// the open database changes and no event is published.
        /// </summary>
        public async Task SetCurrentConnection(Connection value, bool apply = true)
        {
            _currentConnectionSetting = value;
            Reconnect();

            if (apply)
            {
                await CreateTablesAsync();
                _eventAggregator.GetEvent<DatabaseContextChangedEvent>()
                    .Publish(value);
            }
        }

        public void TerminateConnection()
        {
            _currentDatabaseConnection?.Dispose();
            _currentDatabaseConnection = null;
            _currentDatabase = null;
        }

        public async Task TerminateConnectionAsync()
        {
            if (_currentDatabaseConnection != null)
            {
                await _currentDatabaseConnection.CloseAsync();
            }

            _currentDatabaseConnection = null;
            _currentDatabase = null;
        }

        /// <summary>
        /// Closes any open database first, so at most one per-setting connection is open at a time;
        /// if the current setting or its selected database has no usable path, the manager is left
        /// with no database.
        /// </summary>
        public void Reconnect()
        {
            TerminateConnection();
            var path = _currentConnectionSetting?.SelectedDatabase?.Path;
            if (string.IsNullOrWhiteSpace(path)) return;
            _currentDatabaseConnection = new Data.Core.MobileDatabaseConnection(path, Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate);
            _currentDatabase = new MobileDatabase(_currentDatabaseConnection);
        }

        public IReadOnlyCollection<Connection> GetConnectionSettings()
        {
            return _connectionDatabase.Connections.GetAll();
        }

        /// <summary>
        /// Builds InternalDatabaseDirectory/connectionName/name, creating the folder but not the
        /// file.
        /// </summary>
        public string GetLocalDatabasePath(string connectionName, string name)
        {
            var dir = Path.Combine(_fileManager.InternalDatabaseDirectory, connectionName);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return Path.Combine(dir, name);
        }

        public void SaveConnectionSetting(Connection connectionSetting)
        {
            // Matches on Id; when found, the six fields are copied onto the stored instance and
            // that instance is written, otherwise the passed object is inserted as new.
            var existing =
                GetConnectionSettings().FirstOrDefault(c => c.Id == connectionSetting.Id);

            if (existing is not null)
            {
                existing.FreedomUrl = connectionSetting.FreedomUrl;
                existing.Name = connectionSetting.Name;
                existing.SelectedDatabase = connectionSetting.SelectedDatabase;
                existing.LocalDatabases = connectionSetting.LocalDatabases;
                existing.IsDefault = connectionSetting.IsDefault;
                existing.Credentials = connectionSetting.Credentials;
                _connectionDatabase.Connections.InsertOrUpdate(existing);
            }
            else
            {
                _connectionDatabase.Connections.InsertOrUpdate(connectionSetting);
            }
        }

        public void DeleteConnection(Connection connectionSetting)
        {
            _connectionDatabase.Connections.Delete(connectionSetting);
        }

        public void SetDefaultConnection(Connection connectionSetting)
        {
            _connectionDatabase.Connections.SetDefault(connectionSetting);
            // Mirrors the stored change on the caller's object so its flag agrees with the store
            // without a reload.
            connectionSetting.IsDefault = true;
        }

        public async Task CreateTablesAsync()
        {
            // No-op while no database is open, so applying a setting without a path still
            // completes.
            if (_currentDatabase is null) return;
            await _currentDatabase.CreateAllTablesAsync();
        }

        public MobileDatabase? GetMobileDatabase() => _currentDatabase;
        public ConnectionDatabase GetConnectionDatabase() => _connectionDatabase;
    }
}
