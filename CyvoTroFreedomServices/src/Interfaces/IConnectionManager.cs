/*
 * Contract for stored connection settings and the active connection. It lists, saves, deletes and
 * sets defaults, resolves local database paths, creates tables, and terminates or reconnects.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IConnectionManager
    {
        Connection GetDefaultConnectionSetting();
        /// <summary>
        /// TokenAuthenticationStateProvider reads and writes token fields on this connection's
        /// SelectedDatabase.
        /// </summary>
        Connection CurrentConnectionSetting { get; }
        IReadOnlyCollection<Connection> GetConnectionSettings();
        string GetLocalDatabasePath(string connectionName, string name);
        void SaveConnectionSetting(Connection connectionSetting);
        void DeleteConnection(Connection connectionSetting);
        void SetDefaultConnection(Connection connectionSetting);

        Task CreateTablesAsync();
        void TerminateConnection();
        Task TerminateConnectionAsync();
        void Reconnect();
        Task SetCurrentConnection(Connection connectionSetting, bool apply = true);
        Task ReloadConnections();
    }
}
