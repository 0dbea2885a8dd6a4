using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// Runs the back-office stand-in (stubs/FreedomServer, built beside this project) on a free
    /// loopback port with a temporary data folder holding two technicians.
    /// </summary>
    public sealed class FreedomServerFixture : IDisposable
    {
        public static readonly Guid AnnId = Guid.Parse("5d3c8a4e-1f6b-4a52-9a1e-0c7d2b9e4f01");
        public static readonly Guid BobId = Guid.Parse("7a1f2c3d-4e5b-4c6d-8e7f-9a0b1c2d3e02");

        private readonly Process _process;

        public FreedomServerFixture()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "freedom-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(DataDir, "databases"));
            File.WriteAllText(Path.Combine(DataDir, "technicians.json"), JsonSerializer.Serialize(new[]
            {
                new { Id = AnnId, FirstName = "Ann", LastName = "Lee", UserName = "ann", Password = "pw-ann", Roles = "Approver" },
                new { Id = BobId, FirstName = "Bob", LastName = "Ray", UserName = "bob", Password = "pw-bob", Roles = "" }
            }));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { ServerDll(), "--urls", Url.TrimEnd('/'), "--data", DataDir })
            {
                start.ArgumentList.Add(arg);
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            using var http = new HttpClient();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    // Any answer (401 without a token) means it is listening.
                    http.GetAsync(Url + "v1/Meta/Version").GetAwaiter().GetResult();
                    break;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string Url { get; }
        public string DataDir { get; }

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
            return (string)command.ExecuteScalar();
        }

        private static string ServerDll()
        {
            // This assembly is in tests/Freedom.Tests/bin/<Configuration>/<tfm>/; the server's
            // output is at the same place under stubs/FreedomServer.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var project = output.Parent.Parent.Parent;
            var root = project.Parent.Parent.FullName;
            return Path.Combine(root, "stubs", "FreedomServer", "bin", output.Parent.Name, output.Name, "FreedomServer.dll");
        }

        public void Dispose()
        {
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
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
