/*
 * Builds a test client over a temporary device. A ConnectionManager over a TempFileManager saves a
 * connection profile with one local database and makes it current. A
 * TokenAuthenticationStateProvider and a ChateauApiClient are then built over that manager. The
 * provider and the client each need the other, so the provider gets a lambda that reads a variable
 * assigned only after the client exists. Tests use Client, Tokens, Connections, Log and Database,
 * and Dispose ends the connection before the temporary folder is removed.
 */
using System;
using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Implementation;
using Prism.Events;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// The registered client as ServicesModule wires it (ChateauApiClient, HttpClientWrapper,
    /// TokenAuthenticationStateProvider, ConnectionManager) over a temporary device, with a current
    /// connection to <paramref name="url"/> that signs in as the given user.
    /// </summary>
    public sealed class ClientSetup : IDisposable
    {
        public ClientSetup(string url, string database, string userName, string password)
        {
            Files = new TempFileManager();
            var events = new EventAggregator();
            Connections = new ConnectionManager(Files, events);
            var connection = new Connection { Id = Guid.NewGuid(), Name = "Plant", FreedomUrl = url };
            connection.Credentials = new ConnectionCredentials { Id = Guid.NewGuid(), ConnectionId = connection.Id, UserName = userName, Password = password };
            // The database path comes from the manager itself, so the file is placed where the
            // manager will open it.
            var localDatabase = new LocalDatabase
            {
                Id = Guid.NewGuid(),
                ConnectionId = connection.Id,
                Name = database,
                Path = Connections.GetLocalDatabasePath(connection.Name, database)
            };
            connection.LocalDatabases = new List<LocalDatabase> { localDatabase };
            connection.SelectedDatabase = localDatabase;
            Connections.SaveConnectionSetting(connection);
            // Constructors cannot await, so this blocks until the profile is current. From then on
            // Database, which reads CurrentConnectionSetting, refers to this profile.
            Connections.SetCurrentConnection(connection).Wait();

            ChateauApiClient client = null;
            // The lambda captures the variable, not its value, so the provider sees the client
            // once the next line assigns it. Calling it before then would return null.
            Tokens = new TokenAuthenticationStateProvider(Connections, () => client);
            client = new ChateauApiClient(new HttpClientWrapper(Log, Tokens, Connections), Tokens, Connections, Files, Log);
            Client = client;
        }

        public TempFileManager Files { get; }
        /// <summary>
        /// The initializer runs before the constructor body, so Log is already set when the
        /// constructor passes it to HttpClientWrapper and ChateauApiClient.
        /// </summary>
        public RecordingLog Log { get; } = new RecordingLog();
        public ConnectionManager Connections { get; }
        public TokenAuthenticationStateProvider Tokens { get; }
        public ChateauApiClient Client { get; }
        public LocalDatabase Database => Connections.CurrentConnectionSetting.SelectedDatabase;

        public void Dispose()
        {
            // Ends the connection before Files.Dispose removes the temporary root the manager was
            // built on.
            Connections.TerminateConnection();
            Files.Dispose();
        }
    }
}
