/*
 * Wraps one SQLite connection that the data accessors share, and opens it on first use rather than
 * in the constructor. The connection string sets the open mode (read-write-create unless the
 * caller passes another), a 30-second default timeout, no pooling and no recursive triggers.
 * CloseAsync closes the connection and then disposes it, so the instance cannot be used again
 * afterwards.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace CyvoTro.Freedom.Data.Core
{
    public sealed class MobileDatabaseConnection : IDisposable
    {
        private readonly SqliteConnection _connection;

        public SqliteConnection Connection => _connection;

        public MobileDatabaseConnection(string path, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate)
        {
            var connStr = new SqliteConnectionStringBuilder
            {
                Mode = mode,
                DataSource = path,
                DefaultTimeout = 30,
                Pooling = false,
                RecursiveTriggers = false,
            }.ToString();
            _connection = new SqliteConnection(connStr);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public SqliteCommand CreateCommand()
        {
            // Only a Closed connection is opened here, so callers can ask for commands without
            // checking the state first.
            if (_connection.State == System.Data.ConnectionState.Closed)
            {
                _connection.Open();
            }

            return _connection.CreateCommand();
        }

        public async Task OpenAsync()
        {
            if (_connection.State == System.Data.ConnectionState.Closed)
            {
                await _connection.OpenAsync();
            }
        }

        public async Task CloseAsync()
        {
            await _connection.CloseAsync();
            await _connection.DisposeAsync();
        }
    }
}
