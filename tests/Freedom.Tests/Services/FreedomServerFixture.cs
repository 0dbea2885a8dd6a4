/*
 * Test fixture that seeds a temporary data folder with a technicians.json of two users and an
 * empty databases folder. It starts a server process over that folder through
 * AppHarness.StartServer and exposes the URL the process reports. Databases added with AddDatabase
 * are SQLite files in that folder holding one Marker row, and WriteMarker and ReadMarker let tests
 * write and read back a known value in any such file. Dispose kills the process tree, then deletes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Freedom.Tests.App;
using Microsoft.Data.Sqlite;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// Runs the back-office stand-in (stubs/FreedomServer, built beside this project) on a free
    /// loopback port with a temporary data folder holding two technicians.
    /// </summary>
    public sealed class FreedomServerFixture : IDisposable
    {
        /// <summary>
        /// Fixed ids, so tests can refer to the two seeded technicians by id.
        /// </summary>
        public static readonly Guid AnnId = Guid.Parse("5d3c8a4e-1f6b-4a52-9a1e-0c7d2b9e4f01");
        public static readonly Guid BobId = Guid.Parse("7a1f2c3d-4e5b-4c6d-8e7f-9a0b1c2d3e02");

        private readonly Process _process;

        public FreedomServerFixture()
        {
            // A new GUID per fixture keeps separate fixtures from sharing a folder.
            DataDir = Path.Combine(Path.GetTempPath(), "freedom-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(DataDir, "databases"));
            // The first technician has the role Approver and the second has none, so tests can
            // compare a user with and without it.
            File.WriteAllText(Path.Combine(DataDir, "technicians.json"), JsonSerializer.Serialize(new[]
            {
                new { Id = AnnId, FirstName = "Ann", LastName = "Lee", UserName = "ann", Password = "pw-ann", Roles = "Approver" },
                new { Id = BobId, FirstName = "Bob", LastName = "Ray", UserName = "bob", Password = "pw-bob", Roles = "" }
            }));

            // StartServer picks the URL and reports it through the out parameter.
            _process = AppHarness.StartServer(DataDir, out var url);
            Url = url;
        }

        public string Url { get; }
        public string DataDir { get; }

        /// <summary>
        /// For example, name "Main" maps to DataDir/databases/Main.sqlite.
        /// </summary>
        public string DatabasePath(string name) => Path.Combine(DataDir, "databases", name + ".sqlite");

        /// <summary>
        /// Adds a database to the server whose one Marker row holds <paramref name="marker"/>.
        /// </summary>
        public void AddDatabase(string name, string marker)
        {
            WriteMarker(DatabasePath(name), marker);
        }

        public static void WriteMarker(string path, string marker)
        {
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // Creates the table if needed, clears it, then inserts, so the table always ends with
            // exactly one row even when the file already had a marker.
            command.CommandText = "CREATE TABLE IF NOT EXISTS Marker (Value text); DELETE FROM Marker; INSERT INTO Marker VALUES ($v);";
            command.Parameters.AddWithValue("$v", marker);
            command.ExecuteNonQuery();
        }

        public static string ReadMarker(string path)
        {
            using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Value FROM Marker";
            // ExecuteScalar returns the first row's Value, and the cast yields null if the table
            // has no rows.
            return (string)command.ExecuteScalar();
        }

        public void Dispose()
        {
            // An InvalidOperationException from Kill or WaitForExit is ignored, so the process
            // handle is still disposed and the folder still deleted. Kill(true) ends the whole
            // process tree, and the wait is capped at ten seconds.
            try
            {
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
            try
            {
                // An IOException, for example from a file still open, is ignored and leaves the
                // folder behind instead of failing teardown.
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
