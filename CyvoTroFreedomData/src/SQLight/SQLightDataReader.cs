using System;
using SQLite;
using SQLitePCL;

namespace CyvoTro.Freedom.Data.SQLight
{
    /// <summary>
    /// Forward-only reader over a prepared statement, which it owns and finalizes on Dispose.
    /// </summary>
    public class SQLightDataReader : IDisposable
    {
        private readonly sqlite3_stmt _stmt;

        public SQLightDataReader(sqlite3_stmt stmt)
        {
            _stmt = stmt;
        }

        public int FieldCount => SQLite3.ColumnCount(_stmt);

        /// <summary>
        /// Moves to the next row; false once the statement is done.
        /// </summary>
        public bool Read() => SQLite3.Step(_stmt) == SQLite3.Result.Row;

        public Type GetFieldType(int ordinal) => SQLite3.ColumnType(_stmt, ordinal).AsType();

        public object GetValue(int ordinal)
        {
            switch (SQLite3.ColumnType(_stmt, ordinal))
            {
                case SQLite3.ColType.Integer:
                    return SQLite3.ColumnInt64(_stmt, ordinal);
                case SQLite3.ColType.Float:
                    return SQLite3.ColumnDouble(_stmt, ordinal);
                case SQLite3.ColType.Text:
                    return SQLite3.ColumnString(_stmt, ordinal);
                case SQLite3.ColType.Blob:
                    return SQLite3.ColumnByteArray(_stmt, ordinal);
                default:
                    return DBNull.Value;
            }
        }

        public void Dispose()
        {
            SQLite3.Finalize(_stmt);
        }
    }
}
