/*
 * Covers the connection set-up flows against a test server that AppHarness provides: testing and
 * saving a connection with a password or with a Microsoft sign-in, editing, switching and deleting
 * connections from the list, and refreshing databases and technicians on SyncPage. Each test
 * starts its own app through AppHarness, which offers the main-loop Invoke, the polling WaitFor,
 * the app's container and the server's files. The helpers find the current page's view model, fill
 * its fields, run a command and wait for busy to clear. Stored state is checked directly in the
 * master database through SeedDatabase queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.Views;
using Cyvotro.Common.Android.IO;
using Microsoft.Identity.Client;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>
    /// Data connections (ConnectionConfigurationPage, Microsoft sign-in, ConnectionListPage)
    /// and the technician and database choices and refreshes (HomePage, SyncPage), each on its own app.
    /// </summary>
    [Collection("Android device")]
    public sealed class ConnectionTests
    {
        /// <summary>
        /// The current page's binding context counts only when it is the configuration view model.
        /// Any other page yields null and keeps the poll going.
        /// </summary>
        private static ConnectionConfigurationPageViewModel ConfigurationPage(AppHarness app) =>
            app.WaitFor(() => app.CurrentPage?.BindingContext as ConnectionConfigurationPageViewModel);

        /// <summary>Runs Test or Save and returns the page's message once it is no longer busy.</summary>
        private static string Run(AppHarness app, ConnectionConfigurationPageViewModel page, Func<ConnectionConfigurationPageViewModel, ICommand> command)
        {
            // The command is run on the main loop, and its message is read only once IsBusy has
            // dropped.
            app.Invoke(() => command(page).Execute(null));
            // A null message becomes the empty string, so WaitFor, which waits for a non-null
            // value, still returns when a run ends without a message.
            return app.WaitFor(() => page.IsBusy ? null : page.Message ?? string.Empty, 20);
        }

        /// <summary>
        /// All four fields are set in one main-loop call. The url falls back to the harness
        /// server's URL, so only the unreachable-service case passes its own.
        /// </summary>
        private static void Fill(AppHarness app, ConnectionConfigurationPageViewModel page, string name, string user, string password, string url = null) => app.Invoke(() =>
        {
            page.ConnectionName = name;
            page.FreedomServiceUrl = url ?? app.ServerUrl;
            page.UserName = user;
            page.Password = password;
        });

        /// <summary>
        /// Returns the HomePage that Save leads to, or null when Save stays on the configuration
        /// page. Callers assert non-null for success.
        /// </summary>
        private static HomePage Save(AppHarness app, ConnectionConfigurationPageViewModel page)
        {
            app.Invoke(() => page.SaveCommand.Execute(null));
            return app.WaitFor(() => app.CurrentPage as HomePage, 20);
        }

        private static ConnectionListPageViewModel OpenConnectionList(AppHarness app)
        {
            // Reaches the list through the menu's Data Connections item, as a user would, so it
            // works from whatever detail page is shown.
            app.Invoke(() => ((MenuPageViewModel)Xamarin.Forms.Application.Current.MainPage.BindingContext).MenuItems
                .First(m => m.Title == AppResources.DataConnections).Command.Execute());
            return app.WaitFor(() => app.CurrentPage?.BindingContext as ConnectionListPageViewModel);
        }

        private static SyncPageViewModel OpenSyncPage(AppHarness app)
        {
            app.Navigate("SyncPage");
            var sync = app.WaitFor(() => app.CurrentPage?.BindingContext as SyncPageViewModel, 20);
            // Waits until neither list is refreshing, so the commands the test runs next do not
            // overlap a refresh already under way.
            app.WaitFor(() => !sync.TechsRefreshing && !sync.DatabasesRefreshing);
            return sync;
        }

        /// <summary>
        /// A new SeedDatabase over the master store is built on every read, so each query sees what
        /// the app has written so far.
        /// </summary>
        private static SeedDatabase Master => new SeedDatabase(new AndroidFileManager().MasterLocalDatabasePath);

        /// <summary>Test lists the server's databases, Save stores the connection (password encrypted) and opens HomePage.</summary>
        [Fact]
        public void NewConnection_TestListsDatabases_SaveStoresItAndOpensHome()
        {
            using var app = AppHarness.Start();
            var page = ConfigurationPage(app);
            Fill(app, page, "Plant", SeedDatabase.UserName, SeedDatabase.Password);

            // A successful Test reports the database the server lists, after the Database label
            // and a colon.
            Assert.Equal(AppResources.Database + ": " + SeedDatabase.DatabaseName, Run(app, page, p => p.TestCommand));
            Assert.NotNull(Save(app, page));

            var saved = Assert.Single(app.Invoke(() => app.Resolve<IConnectionManager>().GetConnectionSettings()));
            // The first connection saved becomes the default.
            Assert.True(saved.IsDefault);
            Assert.Equal(SeedDatabase.Password, saved.Credentials.Password);
            Assert.Equal(SeedDatabase.DatabaseName, saved.SelectedDatabase.Name);
            // The manager returns the plain password while the stored EncryptedPassword column
            // differs from it, which shows the password is not stored in plain text.
            Assert.NotEqual(SeedDatabase.Password, Master.Scalar("SELECT EncryptedPassword FROM ConnectionCredentials"));
        }

        /// <summary>Microsoft sign-in shows the account, Save lists the databases with its token and stores the token.</summary>
        [Fact]
        public void MicrosoftSignIn_SaveStoresTheToken()
        {
            using var app = AppHarness.Start();
            var page = ConfigurationPage(app);
            // Setting InteractiveAccount makes the interactive sign-in succeed as this account.
            // The finally block resets it because the static value would otherwise carry into
            // other tests.
            PublicClientApplication.InteractiveAccount = SeedDatabase.UserName;
            try
            {
                app.Invoke(() => page.MsalSignInCommand.Execute(null));
                Assert.True(app.WaitFor(() => page.SignedInWithMicrosoft));
                Assert.Equal(SeedDatabase.UserName, page.MicrosoftAuthenticationResult.Username);
                // User name and password are left null, because after the Microsoft sign-in Save
                // lists the databases with the token.
                Fill(app, page, "Plant", null, null);
                Assert.NotNull(Save(app, page));
            }
            finally
            {
                PublicClientApplication.InteractiveAccount = null;
            }

            var credentials = app.Invoke(() => app.Resolve<IConnectionManager>().CurrentConnectionSetting.Credentials);
            Assert.Equal(SeedDatabase.UserName, credentials.UserName);
            // No password is kept for a Microsoft connection. The stored MsalToken equals the
            // access token of the sign-in result.
            Assert.Null(credentials.Password);
            Assert.Equal(page.MicrosoftAuthenticationResult.AccessToken, Master.Scalar("SELECT MsalToken FROM ConnectionCredentials"));
        }

        /// <summary>A cancelled sign-in fails with a message; sign-out forgets the account, so a silent sign-in finds none.</summary>
        [Fact]
        public void MicrosoftSignIn_CancelledFails_SignOutForgetsTheAccount()
        {
            using var app = AppHarness.Start();
            var page = ConfigurationPage(app);
            // Signing out first leaves no account cached. With InteractiveAccount unset, the
            // sign-in below is cancelled.
            app.Resolve<IAuthService>().SignOutAsync().Wait();

            app.Invoke(() => page.MsalSignInCommand.Execute(null));
            Assert.Equal(AppResources.AuthorizationFailed, app.WaitFor(() => page.IsMsalBusy ? null : page.Message));
            Assert.False(page.SignedInWithMicrosoft);

            PublicClientApplication.InteractiveAccount = SeedDatabase.UserName;
            try
            {
                app.Invoke(() => page.MsalSignInCommand.Execute(null));
                Assert.True(app.WaitFor(() => page.SignedInWithMicrosoft));
            }
            finally
            {
                PublicClientApplication.InteractiveAccount = null;
            }
            app.Invoke(() => page.MsalSignOutCommand.Execute(null));

            Assert.True(app.WaitFor(() => !page.IsMsalBusy && !page.SignedInWithMicrosoft));
            // After sign-out, SignSilentInAsync finds no account and returns null.
            Assert.Null(app.Resolve<IAuthService>().SignSilentInAsync().Result);
        }

        /// <summary>Test's message for refused credentials, an unreachable service and a missing user name.</summary>
        [Fact]
        public void Test_TellsWhatIsWrong()
        {
            using var app = AppHarness.Start();
            var page = ConfigurationPage(app);

            // Three cases run in turn on the same page: a wrong password, then the right
            // credentials against a loopback port nothing listens on, then a blank user name. Each
            // message is read only after the previous run has finished.
            Fill(app, page, "Plant", SeedDatabase.UserName, "wrong");
            Assert.Equal(AppResources.AuthorizationFailed, Run(app, page, p => p.TestCommand));
            Fill(app, page, "Plant", SeedDatabase.UserName, SeedDatabase.Password, "http://127.0.0.1:1/");
            Assert.Equal(AppResources.ConnectionFailed, Run(app, page, p => p.TestCommand));
            Fill(app, page, "Plant", " ", SeedDatabase.Password);
            Assert.Equal(string.Format(AppResources.NameIsARequiredField, AppResources.UserName), Run(app, page, p => p.TestCommand));
            // None of the failed tests saved a connection.
            Assert.Empty(app.Invoke(() => app.Resolve<IConnectionManager>().GetConnectionSettings()));
        }

        /// <summary>New adds a second connection, Edit opens it filled in, Connect switches back, Delete (confirmed) removes it with its rows.</summary>
        [Fact]
        public void ConnectionList_NewEditConnectDelete()
        {
            using var app = AppHarness.Start();
            var page = ConfigurationPage(app);
            Fill(app, page, "Plant", SeedDatabase.UserName, SeedDatabase.Password);
            Save(app, page);

            // NewCommand on the list opens a blank configuration page. The page variable is read
            // again because it now holds a new view model.
            app.Invoke(() => OpenConnectionList(app).NewCommand.Execute(null));
            page = ConfigurationPage(app);
            Fill(app, page, "Plant B", "bob", "pw2");
            Assert.NotNull(Save(app, page));
            var manager = app.Resolve<IConnectionManager>();
            // Saving a new connection makes it the current one.
            var plantB = app.Invoke(() => manager.CurrentConnectionSetting);
            Assert.Equal("Plant B", plantB.Name);

            var list = OpenConnectionList(app);
            app.Invoke(() => list.SelectedConnection = list.Connections.Single(c => c.Name == "Plant B"));
            app.Invoke(() => list.EditCommand.Execute(null));
            page = ConfigurationPage(app);
            // Edit fills the form with the stored values, the password included.
            Assert.Equal(("Plant B", "bob", "pw2"), app.Invoke(() => (page.ConnectionName, page.UserName, page.Password)));

            list = OpenConnectionList(app);
            app.Invoke(() => list.SelectedConnection = list.Connections.Single(c => c.Name == "Plant"));
            app.Invoke(() => list.ConnectCommand.Execute(null));
            Assert.NotNull(app.WaitFor(() => app.CurrentPage as HomePage));
            Assert.Equal("Plant", app.Invoke(() => manager.CurrentConnectionSetting.Name));
            // Connect also makes the chosen connection the default.
            Assert.Equal("Plant", app.Invoke(() => manager.GetDefaultConnectionSetting().Name));

            list = OpenConnectionList(app);
            app.Invoke(() => list.SelectedConnection = list.Connections.Single(c => c.Name == "Plant B"));
            app.Invoke(() => list.DeleteCommand.Execute(null));
            // Delete asks for confirmation first. TapDialogButton returns false if no Yes button
            // was shown.
            Assert.NotNull(app.WaitFor(() => app.TopDialog));
            Assert.True(app.TapDialogButton(AppResources.Yes));

            Assert.Equal("Plant", Assert.Single(app.WaitFor(() => list.Connections.Count == 1 ? list.Connections : null)).Name);
            // Deleting a connection also removes its LocalDatabase and ConnectionCredentials rows
            // from the master store.
            Assert.Equal(0L, Master.Scalar("SELECT count(*) FROM LocalDatabase WHERE ConnectionId = $id", ("$id", plantB.Id.ToString())));
            Assert.Equal(0L, Master.Scalar("SELECT count(*) FROM ConnectionCredentials WHERE ConnectionId = $id", ("$id", plantB.Id.ToString())));
        }

        /// <summary>Ticking the only connection (the current one) and deleting it leads to ConnectionConfigurationPage.</summary>
        [Fact]
        public void ConnectionList_DeleteTheLastConnection_OpensConnectionConfiguration()
        {
            using var app = AppHarness.Start();
            var page = ConfigurationPage(app);
            Fill(app, page, "Plant", SeedDatabase.UserName, SeedDatabase.Password);
            Save(app, page);

            var list = OpenConnectionList(app);
            // Here the row is ticked through IsSelected instead of being chosen through
            // SelectedConnection.
            app.Invoke(() => list.Connections.Single().IsSelected = true);
            app.Invoke(() => list.DeleteCommand.Execute(null));
            Assert.NotNull(app.WaitFor(() => app.TopDialog));
            Assert.True(app.TapDialogButton(AppResources.Yes));

            // With no connection left, the app returns to the configuration page and shows no
            // alert.
            Assert.NotNull(ConfigurationPage(app));
            Assert.Empty(app.Invoke(() => app.Resolve<IConnectionManager>().GetConnectionSettings()));
            Assert.Empty(app.Alerts);
        }

        /// <summary>
        /// Refresh adds a database the server now lists and keeps the selection; choosing a
        /// technician sets the context, choosing the new database saves the choice.
        /// </summary>
        [Fact]
        public void RefreshDatabases_ThenChooseDatabaseAndTechnician()
        {
            // StartCheckedOut yields an app with a saved connection and a checked-out database, so
            // SyncPage has lists to refresh.
            using var app = AppHarness.StartCheckedOut();
            // Copying the server's database under a new name in its databases folder gives the
            // server a second database, named Plant2.
            File.Copy(app.ServerDatabase.Path, Path.Combine(app.ServerDirectory, "databases", "Plant2.sqlite"));
            var sync = OpenSyncPage(app);

            app.Invoke(() => sync.RefreshDatabasesCommand.Execute(null));

            Assert.Contains(AppResources.DatabaseListRefreshed, app.WaitFor(() => app.Toasts.Contains(AppResources.DatabaseListRefreshed) ? app.Toasts : null));
            var plant2 = app.Invoke(() => sync.Databases.Single(d => d.Name == "Plant2"));
            // The new entry gets a local path under InternalDatabaseDirectory, in a folder named
            // after the connection.
            Assert.Equal(Path.Combine(new AndroidFileManager().InternalDatabaseDirectory, "Plant", "Plant2"), plant2.Path);
            Assert.Equal(SeedDatabase.DatabaseName, app.Invoke(() => sync.SelectedDatabase.Name));
            // The picker bound to Databases, found in the page's element tree, must still show the
            // selected database after the refresh.
            Assert.Equal(SeedDatabase.DatabaseName, app.Invoke(() => (Pickers(app.CurrentPage).Single(p => p.ItemsSource == sync.Databases).SelectedItem as LocalDatabase)?.Name));

            app.Invoke(() => sync.RefreshTechsCommand.Execute(null));
            app.WaitFor(() => !sync.TechsRefreshing);
            var bob = app.Invoke(() => sync.Technicians.Single(t => t.UserName == "bob"));
            app.Invoke(() => sync.SelectedTech = bob);
            // Choosing a technician updates FreedomContext at once.
            Assert.Equal(bob.Id, app.Resolve<FreedomContext>().CurrentTech.Id);

            app.Invoke(() => sync.SelectedDatabase = plant2);
            // Choosing a database is written to the master store at once. The ids are compared
            // ignoring case because the column holds the text form of the Guid.
            Assert.Equal(plant2.Id.ToString(), (string)Master.Scalar("SELECT SelectedDatabaseId FROM Connection"), StringComparer.OrdinalIgnoreCase);
            Assert.Equal("Plant2", app.Invoke(() => app.Resolve<IConnectionManager>().GetDefaultConnectionSetting().SelectedDatabase.Name));
        }

        /// <summary>
        /// The technicians' refresh with Microsoft sign-in: no signed-in account, so it asks to sign in; the new token
        /// is stored and the server's technicians (one added since) are written to the database.
        /// </summary>
        [Fact]
        public void RefreshTechnicians_WithMicrosoftSignIn_StoresTheNewTokenAndTheTechnicians()
        {
            using var app = AppHarness.Start();
            var page = ConfigurationPage(app);
            PublicClientApplication.InteractiveAccount = SeedDatabase.UserName;
            try
            {
                app.Invoke(() => page.MsalSignInCommand.Execute(null));
                app.WaitFor(() => page.SignedInWithMicrosoft);
                Fill(app, page, "Plant", null, null);
                Save(app, page);
                // The token saved by the first sign-in, kept to compare with after the refresh.
                var oldToken = Master.Scalar("SELECT MsalToken FROM ConnectionCredentials");
                // Signing out leaves no account, so the refresh has to ask for an interactive
                // sign-in.
                app.Resolve<IAuthService>().SignOutAsync().Wait();
                // A third technician is added to the server's JSON file. The refresh has to write
                // it into the mobile database.
                var technicians = JsonNode.Parse(File.ReadAllText(Path.Combine(app.ServerDirectory, "technicians.json"))).AsArray();
                technicians.Add(new JsonObject { ["Id"] = Guid.NewGuid().ToString(), ["FirstName"] = "Cy", ["LastName"] = "New", ["UserName"] = "cy", ["Password"] = "pw3", ["Roles"] = "Suggester" });
                File.WriteAllText(Path.Combine(app.ServerDirectory, "technicians.json"), technicians.ToJsonString());

                // SyncPageOpening does not wait for the refresh, because the refresh waits on the
                // sign-in prompt that the next lines answer.
                var sync = SyncPageOpening(app);
                Assert.NotNull(app.WaitFor(() => app.TopDialog));
                Assert.True(app.TapDialogButton(AppResources.Ok));

                Assert.True(app.WaitFor(() => app.Toasts.Contains(AppResources.TechniciansUpdateComplete), 20));
                Assert.Contains("cy", app.Invoke(() => sync().Technicians.Select(t => t.UserName)));
                // Three technicians: the two already there plus the one just added.
                Assert.Equal(3, app.Invoke(() => app.Resolve<IDatabaseProvider>().GetMobileDatabase().Technicians.GetAll().Count));
                Assert.NotEqual(oldToken, Master.Scalar("SELECT MsalToken FROM ConnectionCredentials"));
            }
            finally
            {
                PublicClientApplication.InteractiveAccount = null;
            }
        }

        /// <summary>
        /// Walks the logical tree depth-first. The root comes first when it is a Picker, and the
        /// nulls from non-Picker elements are dropped.
        /// </summary>
        private static IEnumerable<Xamarin.Forms.Picker> Pickers(Xamarin.Forms.Element root) =>
            ((Xamarin.Forms.IElementController)root).LogicalChildren.SelectMany(Pickers).Prepend(root as Xamarin.Forms.Picker).Where(p => p != null);

        /// <summary>Opens SyncPage without waiting for its refresh (which may wait on a dialog).</summary>
        private static Func<SyncPageViewModel> SyncPageOpening(AppHarness app)
        {
            // Returns a getter instead of the view model, because the page may not be current yet
            // while its refresh waits on the dialog.
            app.Navigate("SyncPage");
            return () => app.CurrentPage?.BindingContext as SyncPageViewModel;
        }
    }
}
