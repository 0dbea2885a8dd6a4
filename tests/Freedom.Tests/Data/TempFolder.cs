using System;
using System.IO;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Core;

namespace Freedom.Tests.Data
{
    /// <summary>
    /// A temporary folder holding the test's SQLite files, removed afterwards; also serves the
    /// mobile database it opens as the app's database provider.
    /// </summary>
    public sealed class TempFolder : IDisposable, IDatabaseProvider
    {
        private MobileDatabaseConnection _mobileConnection;
        private MobileDatabaseConnection _masterConnection;
        private MobileDatabase _mobile;

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "freedom-tests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string MobilePath => System.IO.Path.Combine(Path, "mobile.sqlite");

        public MobileDatabaseConnection MobileConnection => _mobileConnection ??= new MobileDatabaseConnection(MobilePath);

        public MobileDatabase GetMobileDatabase() => _mobile ??= new MobileDatabase(MobileConnection);

        public ConnectionDatabase GetConnectionDatabase() =>
            new ConnectionDatabase(_masterConnection ??= new MobileDatabaseConnection(System.IO.Path.Combine(Path, "master.sqlite")));

        public MobileDatabaseConnection MasterConnection => _masterConnection;

        /// <summary>
        /// Reads one value with the given SQL from the mobile database.
        /// </summary>
        public object Scalar(string sql)
        {
            using var command = MobileConnection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            _mobileConnection?.Dispose();
            _masterConnection?.Dispose();
            Directory.Delete(Path, true);
        }
    }
}
