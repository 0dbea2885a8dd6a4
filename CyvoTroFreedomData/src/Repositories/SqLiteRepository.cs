/*
 * Base class that opens a new SQLite connection to the file named in the settings each time
 * CreateConnection is called. It runs CreateTables on that connection before returning it, so
 * every operation makes sure the model's table exists. Subclasses wrap each operation in a using
 * block around CreateConnection.
 */
using SQLite;

namespace CyvoTro.Freedom.Data.Repositories
{
    public abstract class SqLiteRepository<TModel> where TModel : class, new()
    {
        protected RepoConnection CreateConnection()
        {
            // Opens read-write and creates the file if missing. storeDateTimeAsTicks false makes
            // sqlite-net store DateTime values as text rather than ticks.
            var connString = new SQLiteConnection(GetDatabaseFilePath(),
                SQLiteOpenFlags.ReadWrite |
                SQLiteOpenFlags.Create |
                SQLiteOpenFlags.FullMutex |
                SQLiteOpenFlags.SharedCache,
                storeDateTimeAsTicks: false);

            var retVal = new RepoConnection(connString);
            CreateTables(retVal);
            return retVal;
        }

        /// <summary>
        /// Override to create further tables, or indexes, on every new connection.
        /// </summary>
        protected virtual void CreateTables(RepoConnection connection)
        {
            connection.CreateTable<TModel>();
        }

        protected DatabaseSettings CurrentSettings { get; }

        public SqLiteRepository(DatabaseSettings databaseSettings)
        {
            CurrentSettings = databaseSettings;
        }

        /// <summary>
        /// Override to use a file other than DbPath.
        /// </summary>
        protected virtual string GetDatabaseFilePath()
        {
            return CurrentSettings.DbPath;
        }
    }
}
