/*
 * Wraps a database connection passed through an internal constructor, so only code in the same
 * assembly can create one.
 */
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class ChamberDataAccessor
    {
        private readonly MobileDatabaseConnection _connection;

        internal ChamberDataAccessor(MobileDatabaseConnection connection)
        {
            _connection = connection;
        }
    }
}
