/*
 * Wraps a raw SQLite handle from the low-level SQLite3 API: the constructor opens it,
 * ExecuteNonQuery and ExecuteReader run SQL text on it, and Dispose closes it.
 */
using System;
using SQLite;
using SQLitePCL;

namespace CyvoTro.Freedom.Data.SQLight
{
    public class SQLightConnection : IDisposable
    {
        private readonly sqlite3 _db;
        /// <summary>
        /// ReadWrite without the Create flag makes SQLite open an existing file rather than create
        /// one.
        /// </summary>
        public SQLightConnection(string path, SQLiteOpenFlags openFlags = SQLite.SQLiteOpenFlags.ReadWrite)
        {
            SQLite3.Open(path, out _db, (int) openFlags, null);
        }

        public void Dispose()
        {
            SQLite3.Close2(_db);
        }

        private sqlite3_stmt CreateStatement(string sql)
        {
            var stmt = SQLite3.Prepare2(_db, sql);
            return stmt;
        }


        public SQLightDataReader ExecuteReader(string sql)
        {
            // The prepared statement is handed to the reader and is not finalized here.
            return new SQLightDataReader(CreateStatement(sql));
        }

        public int ExecuteNonQuery(string sql)
        {
            sqlite3_stmt stmt = CreateStatement(sql);
            try
            {
                // The statement is stepped only once, so only a result of Done succeeds, and
                // results such as Row fall to the default case.
                var r = SQLite3.Step(stmt);

                switch (r)
                {
                    case SQLite3.Result.Error:
                    case SQLite3.Result.Constraint:
                        // The message is read before Reset so that it describes the failed step.
                        var msg = SQLite3.GetErrmsg(_db);
                        SQLite3.Reset(stmt);
                        throw new Exception(msg);
                    case SQLite3.Result.Done:
                        return SQLite3.Changes(_db);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }
    }
}
