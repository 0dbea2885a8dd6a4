/*
 * Exercises the null-tolerant data-reader extensions against a real SQLite file. Each test inserts
 * one row, with parameters bound through AddParameter, and reads it back through a reader already
 * positioned on that row. One test stores all nulls to check that the OrDefault methods give the
 * type's default and the Nullable methods give null. The other stores typed values and checks each
 * comes back unchanged.
 */
using System;
using System.IO;
using Cyvotro.Common.Extensions.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Freedom.Tests.Common
{
    public class DataRecordExtensionsTests : IDisposable
    {
        /// <summary>
        /// A new file name per instance; xUnit creates one instance per test, so each test gets its
        /// own database file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"common-{Guid.NewGuid():N}.sqlite");
        private readonly SqliteConnection _connection;

        public DataRecordExtensionsTests()
        {
            _connection = new SqliteConnection($"Data Source={_path}");
            _connection.Open();
            using var create = _connection.CreateCommand();
            // S, B, F, I, L, R, M, G and D hold string, blob, boolean, int, long, double, decimal,
            // Guid and date values; Guid and date go into TEXT columns.
            create.CommandText = "CREATE TABLE T (Id INTEGER, S TEXT, B BLOB, F INTEGER, I INTEGER, L INTEGER, R REAL, M REAL, G TEXT, D TEXT)";
            create.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _connection.Dispose();
            // Clearing the pools releases the pooled connection's hold on the file, so the delete
            // that follows can succeed.
            SqliteConnection.ClearAllPools();
            File.Delete(_path);
        }

        /// <summary>
        /// Every value but Id is an object, so a test can pass null for any column.
        /// </summary>
        private SqliteDataReader Insert(int id, object s, object b, object f, object i, object l, object r, object m, object g, object d)
        {
            using (var insert = _connection.CreateCommand())
            {
                insert.CommandText = "INSERT INTO T VALUES (@Id, @S, @B, @F, @I, @L, @R, @M, @G, @D)";
                insert.AddParameter("@Id", id);
                insert.AddParameter("@S", s);
                insert.AddParameter("@B", b);
                insert.AddParameter("@F", f);
                insert.AddParameter("@I", i);
                insert.AddParameter("@L", l);
                insert.AddParameter("@R", r);
                insert.AddParameter("@M", m);
                insert.AddParameter("@G", g);
                insert.AddParameter("@D", d);
                insert.ExecuteNonQuery();
            }
            var select = _connection.CreateCommand();
            // Reader ordinals follow this column list: 0 S, 1 B, 2 F, 3 I, 4 L, 5 R, 6 M, 7 G, 8
            // D.
            select.CommandText = "SELECT S, B, F, I, L, R, M, G, D FROM T WHERE Id = @Id";
            select.AddParameter("@Id", id);
            var reader = select.ExecuteReader();
            // The reader is returned already on the row, and the caller's using disposes it.
            Assert.True(reader.Read());
            return reader;
        }

        [Fact]
        public void NullColumnsGiveNullOrTheTypeDefault()
        {
            // Row 1 has every column null.
            using var reader = Insert(1, null, null, null, null, null, null, null, null, null);

            Assert.Null(reader.GetStringOrDefault(0));
            Assert.Null(reader.GetNullableString(0));
            Assert.Null(reader.GetValueOrDefault(0));
            Assert.Null(reader.GetByteArrayOrDefault(1));
            Assert.False(reader.GetBooleanOrDefault(2));
            Assert.Null(reader.GetNullableBoolean(2));
            Assert.Equal(0, reader.GetInt32OrDefault(3));
            Assert.Null(reader.GetNullableInt32(3));
            Assert.Equal(0L, reader.GetInt64OrDefault(4));
            Assert.Equal(0D, reader.GetDoubleOrDefault(5));
            Assert.Null(reader.GetNullableDouble(5));
            Assert.Null(reader.GetNullableFloat(5));
            Assert.Equal(0M, reader.GetDecimalOrDefault(6));
            Assert.Null(reader.GetNullableDecimal(6));
            Assert.Equal(Guid.Empty, reader.GetGuidOrDefault(7));
            Assert.Null(reader.GetNullableGuid(7));
            Assert.Null(reader.GetNullableDateTime(8));
        }

        [Fact]
        public void TypedColumnsReadBackTheirValues()
        {
            var guid = Guid.NewGuid();
            var date = new DateTime(2024, 3, 1, 10, 30, 0);
            // 5,000,000,000 is beyond Int32's range, so column L checks a true 64-bit read.
            using var reader = Insert(2, "tag", new byte[] { 1, 2 }, true, 42, 5_000_000_000L, 1.5, 2.25M, guid, date);

            Assert.Equal("tag", reader.GetStringOrDefault(0));
            Assert.Equal(new byte[] { 1, 2 }, reader.GetByteArrayOrDefault(1));
            Assert.True(reader.GetBooleanOrDefault(2));
            Assert.True(reader.GetNullableBoolean(2));
            Assert.Equal(42, reader.GetNullableInt32(3));
            Assert.Equal(5_000_000_000L, reader.GetInt64OrDefault(4));
            Assert.Equal(1.5, reader.GetNullableDouble(5));
            // 1.5 is exact as a float, so reading the REAL column as float compares equal.
            Assert.Equal(1.5F, reader.GetNullableFloat(5));
            // 2.25M was stored in a REAL column and must read back as the same decimal.
            Assert.Equal(2.25M, reader.GetNullableDecimal(6));
            Assert.Equal(guid, reader.GetNullableGuid(7));
            Assert.Equal(date, reader.GetNullableDateTime(8));
        }
    }
}
