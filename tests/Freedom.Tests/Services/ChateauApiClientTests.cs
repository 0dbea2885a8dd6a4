/*
 * Runs the registered web API client against a local server supplied by the class fixture, which
 * all tests in the class share. Setup adds a new database to that server for every test and
 * returns a client setup connected to it, so tests never share tokens or files. The tests cover
 * container wiring, sign-in and where the token is stored, token reuse, refresh and re-sign-in,
 * the database list, check-out and download, and database and log upload. The NLog collection
 * keeps these tests from running in parallel with others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.IO;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Implementation;
using CyvoTro.Freedom.Services.Interfaces;
using DryIoc;
using Prism.Events;
using Xunit;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// The registered web API client against the back-office stand-in: sign-in, tokens, the
    /// database list, check-out, download and upload.
    /// </summary>
    [Collection("NLog")]
    public class ChateauApiClientTests : IClassFixture<FreedomServerFixture>
    {
        private readonly FreedomServerFixture _server;

        public ChateauApiClientTests(FreedomServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A new database on the server (each test its own) and a device connected to it.
        /// </summary>
        private ClientSetup Setup(string userName = "ann", string password = "pw-ann")
        {
            // A short random name per test keeps the server's databases apart; the server copy
            // carries a marker text that can be read after download.
            var database = "Db" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _server.AddDatabase(database, "server copy of " + database);
            return new ClientSetup(_server.Url, database, userName, password);
        }

        /// <summary>
        /// Credentials for the main test user; the password can be overridden for refusal cases.
        /// </summary>
        private static FullCredentials Ann(ClientSetup setup, string password = "pw-ann") =>
            new FullCredentials { Database = setup.Database.Name, Username = "ann", Password = password };

        [Fact]
        public async Task ServicesModule_WiresAClientThatSignsInByItself()
        {
            using var setup = Setup();
            // The container holds only the file manager and event aggregator, so ServicesModule
            // must register everything else the client needs.
            var container = new Container();
            container.RegisterInstance<IFileManager>(setup.Files);
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            new ServicesModule().RegisterTypes(container);
            try
            {
                // There is no explicit sign-in here: the call must get a token by itself from the
                // stored connection.
                var users = await container.Resolve<IChateauWebApiClient>().GetUsersAsync();

                Assert.Equal(2, users.Count);
                // BackupService must be registered among the services created at start-up.
                Assert.Contains(container.Resolve<System.Collections.Generic.IEnumerable<IInstantiateOnStart>>(), s => s is BackupService);
            }
            finally
            {
                // Clears the global NLog configuration so it does not carry over into later tests.
                NLog.LogManager.Configuration = null;
            }
        }

        [Fact]
        public async Task SignIn_GoodCredentials_StoresTheTokenInTheMasterDatabase()
        {
            using var setup = Setup();

            var result = await setup.Client.SignInAsync(Ann(setup));

            Assert.False(string.IsNullOrEmpty(result.Token));
            Assert.Equal(setup.Database.Name, result.Database.Name);
            Assert.True(result.Expiration > DateTimeOffset.UtcNow);
            // A new ConnectionManager on the same files reads the master database afresh, so the
            // token must have been written there.
            var stored = new ConnectionManager(setup.Files, new EventAggregator()).CurrentConnectionSetting.SelectedDatabase;
            Assert.Equal(result.Token, stored.AccessToken);
            Assert.Equal(result.RefreshToken, stored.RefreshToken);
        }

        [Theory]
        [InlineData("ann", "wrong", null)]
        [InlineData("carl", "pw-ann", null)]
        [InlineData("ann", "pw-ann", "NoSuchDatabase")]
        public async Task SignIn_Refused_ThrowsUnauthorizedAndStoresNoToken(string userName, string password, string database)
        {
            using var setup = Setup();
            // A null database means the test's own; the cases are a wrong password, an unknown
            // user and an unknown database.
            var credentials = new FullCredentials { Database = database ?? setup.Database.Name, Username = userName, Password = password };

            await Assert.ThrowsAsync<ChateauUnauthorizedException>(() => setup.Client.SignInAsync(credentials));

            // A refused sign-in must leave no token behind.
            Assert.Null(setup.Database.AccessToken);
        }

        /// <summary>
        /// A sync call reuses a valid token, refreshes an expired one, signs in again when the
        /// refresh is refused, and signs in when there is no token. Where the stored password is
        /// wrong only the token path under test can succeed.
        /// </summary>
        [Theory]
        [InlineData("valid", "wrong", true)]
        [InlineData("expired", "wrong", false)]
        [InlineData("refresh refused", "pw-ann", false)]
        [InlineData("none", "pw-ann", false)]
        public async Task SyncCall_GetsItsTokenAsTheStoredOneAllows(string token, string storedPassword, bool sameToken)
        {
            using var setup = Setup();
            // Every case except the no-token one signs in first, to have a token to reuse or
            // expire.
            var first = token == "none" ? null : await setup.Client.SignInAsync(Ann(setup));
            if (token is "expired" or "refresh refused")
            {
                // An expiration one minute in the past forces the refresh path.
                setup.Database.AccessTokenExpiration = DateTime.UtcNow.AddMinutes(-1);
            }
            if (token == "refresh refused")
            {
                // An unusable refresh token makes the refresh fail, so the client has to sign in
                // with the stored password.
                setup.Database.RefreshToken = "not-a-refresh-token";
            }
            // With a wrong password only token reuse or refresh can succeed, so each case can
            // reach only the path it tests.
            setup.Connections.CurrentConnectionSetting.Credentials.Password = storedPassword;

            var users = await setup.Client.GetUsersAsync();

            Assert.Equal(new[] { "ann", "bob" }, users.Select(u => u.UserName).OrderBy(n => n));
            // The token stays the same only when a valid one was reused; a refresh or a new
            // sign-in stores a different one.
            Assert.Equal(sameToken, first?.Token == setup.Database.AccessToken);
            // Whichever path ran, the stored token must now be unexpired.
            Assert.True(setup.Database.AccessTokenExpiration > DateTime.UtcNow);
        }

        [Fact]
        public async Task GetDatabaseList_ListsTheServersDatabasesForGoodCredentialsOnly()
        {
            using var setup = Setup();

            // The database list takes plain credentials instead of a stored token, and a wrong
            // password throws.
            var databases = await setup.Client.GetDatabaseListAsync(new Credentials { Username = "bob", Password = "pw-bob" });

            Assert.Contains(setup.Database.Name, databases.Select(d => d.Name));
            await Assert.ThrowsAsync<ChateauUnauthorizedException>(() => setup.Client.GetDatabaseListAsync(new Credentials { Username = "bob", Password = "pw-ann" }));
        }

        [Fact]
        public async Task CheckOutThenDownload_ReplacesTheLocalDatabaseFile()
        {
            using var setup = Setup();
            // Setup already creates a local database file, which the download must replace.
            Assert.True(File.Exists(setup.Database.Path));

            // Request, check-out and download run in that order, and the details id from the
            // request carries through check-out.
            var requested = await setup.Client.RequestDatabaseForTechAsync(FreedomServerFixture.AnnId);
            var checkedOut = await setup.Client.CheckoutDatabase(requested.MobileDatabaseId);
            var downloaded = await setup.Client.DownloadDatabaseAsync(checkedOut.MobileDatabaseId);

            Assert.NotEqual(Guid.Empty, checkedOut.MobileDatabaseDetailsId);
            Assert.Equal(requested.MobileDatabaseDetailsId, checkedOut.MobileDatabaseDetailsId);
            Assert.True(downloaded);
            // The local file now holds the server copy's marker, so the download replaced it.
            Assert.Equal("server copy of " + setup.Database.Name, FreedomServerFixture.ReadMarker(setup.Database.Path));
        }

        [Fact]
        public async Task Upload_StoresTheLocalFileAndClearsTheCheckOut()
        {
            using var setup = Setup();
            var requested = await setup.Client.RequestDatabaseForTechAsync(FreedomServerFixture.AnnId);
            await setup.Client.CheckoutDatabase(requested.MobileDatabaseId);
            await setup.Client.DownloadDatabaseAsync(requested.MobileDatabaseId);
            // The marker is changed after download, so the server copy can show it received the
            // file on disk.
            FreedomServerFixture.WriteMarker(setup.Database.Path, "edited on the tablet");
            var before = await setup.Client.GetDatabaseStatusAsync(requested.MobileDatabaseId);

            var uploaded = await setup.Client.UploadDatabaseAsync(FreedomServerFixture.AnnId, requested.MobileDatabaseDetailsId, new byte[40]);

            // The status before upload still carries the details id of the check-out.
            Assert.Equal(requested.MobileDatabaseDetailsId, before.MobileDatabaseDetailsId);
            Assert.Equal(requested.MobileDatabaseDetailsId, uploaded.MobileDatabaseDetailsId);
            // The server's copy of the database now has the marker written locally.
            Assert.Equal("edited on the tablet", FreedomServerFixture.ReadMarker(_server.DatabasePath(setup.Database.Name)));
            var after = await setup.Client.GetDatabaseStatusAsync(requested.MobileDatabaseId);
            // An empty details id after upload means the check-out has been cleared.
            Assert.Equal(Guid.Empty, after.MobileDatabaseDetailsId);
            Assert.Empty(setup.Log.Errors);
        }

        [Fact]
        public async Task UploadLog_KeepsTheLogFileOnTheServer()
        {
            using var setup = Setup();
            // A log file in the files root, uploaded under its own file name.
            var log = Path.Combine(setup.Files.Root, "20260101_AnnLee__Chateau_Mobile.log");
            File.WriteAllText(log, "a line of log");

            await setup.Client.UploadLog(setup.Database.Name, log);

            // The server keeps logs in its data directory under logs, then the database name, then
            // the original file name.
            Assert.Equal("a line of log", File.ReadAllText(Path.Combine(_server.DataDir, "logs", setup.Database.Name, Path.GetFileName(log))));
            Assert.Empty(setup.Log.Errors);
        }
    }
}
