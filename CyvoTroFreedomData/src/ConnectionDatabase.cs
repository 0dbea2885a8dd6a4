/*
 * Wraps one mobile database connection and exposes it through a single connection data accessor,
 * created in the constructor.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.DataAccessors;

namespace CyvoTro.Freedom.Data
{
    public class ConnectionDatabase
    {
        public ConnectionDatabase(MobileDatabaseConnection connection)
        {
            Connections = new ConnectionDataAccessor(connection);
        }

        public ConnectionDataAccessor Connections { get; }
    }
}
