using System;
using Microsoft.Data.Sqlite;

namespace Cyvotro.Common.Extensions.Data
{
    public static class SqliteCommandExtensions
    {
        /// <summary>
        /// Adds a named parameter to the command and returns it; a null value is sent as NULL.
        /// </summary>
        public static SqliteParameter AddParameter(this SqliteCommand command, string name, object value = null)
        {
            return command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
    }
}
