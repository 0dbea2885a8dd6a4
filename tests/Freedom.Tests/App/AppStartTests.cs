/*
 * Drives the app's start-up on the headless Android host and checks which page it lands on: with
 * no saved connection, with a saved valid one, with legacy data that has to be migrated through
 * the folder picker, and after a navigation that fails. Each test gets a fresh data folder, set on
 * AndroidDevice in the constructor and handed off in Dispose after the current activity is
 * finished. Start opens MainActivity directly, after SaveValidConnection has written the settings.
 * Launch goes through SplashScreen and answers whatever it asks on the way. Both then poll the
 * main loop until Application.Current shows a MainPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Host;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Implementation;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.Views;
using CyvoTro.Freedom.Views.Core;
using Cyvotro.Common.Android.IO;
using Freedom.Droid;
using Prism.Events;
using Xamarin.Forms;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>
    /// Every test class that drives the single simulated device joins this collection. Parallel
    /// runs are disabled because AndroidDevice, MainLoop and Application.Current are shared static
    /// state that two tests would overwrite.
    /// </summary>
    [CollectionDefinition("Android device", DisableParallelization = true)]
    public class AndroidDeviceCollection
    {
    }

    /// <summary>
    /// The app started as MainActivity starts it (App with AndroidInitializer, so the container is
    /// the one the program joins) on the headless Android platform, each test with its own data
    /// folder.
    /// </summary>
    [Collection("Android device")]
    public sealed class AppStartTests : IDisposable
    {
        /// <summary>
        /// A unique folder per test instance. xUnit builds a new instance for every test, so
        /// connections and databases saved by one test never reach the next.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "freedom-app-" + Guid.NewGuid().ToString("N"));

        public AppStartTests()
        {
            Directory.CreateDirectory(_data);
            // Points the simulated device's data directory at this test's folder before any helper
            // below builds a file manager or connection manager.
            AndroidDevice.DataDirectory = _data;
        }

        public void Dispose()
        {
            // The activity is finished on the main loop, and the test waits for idle so the app
            // winds down before the folder is handed off. CurrentActivity may be null when a test
            // never got a page.
            MainLoop.Invoke(() => AndroidDevice.CurrentActivity?.Finish());
            MainLoop.WaitIdle(TimeSpan.FromSeconds(5));
            // The folder is given to AppHarness for deletion at exit instead of being removed
            // here.
            AppHarness.DeleteAtExit(_data);
        }

        /// <summary>A saved default connection whose database file exists, as Save on ConnectionConfigurationPage leaves it.</summary>
        private static void SaveValidConnection()
        {
            // A manager built outside the app's container, with its own event aggregator, writes
            // to the same master store the app reads when it starts.
            var manager = new ConnectionManager(new AndroidFileManager(), new EventAggregator());
            var connection = new Connection { Id = Guid.NewGuid(), Name = "Plant", FreedomUrl = "http://127.0.0.1:5999/" };
            connection.Credentials = new ConnectionCredentials { Id = Guid.NewGuid(), ConnectionId = connection.Id, UserName = "ann", Password = "pw" };
            // The path comes from GetLocalDatabasePath for the connection and database names, so
            // it lies where the app looks for local databases.
            var database = new LocalDatabase { Id = Guid.NewGuid(), ConnectionId = connection.Id, Name = "Main", Path = manager.GetLocalDatabasePath("Plant", "Main") };
            connection.LocalDatabases = new List<LocalDatabase> { database };
            connection.SelectedDatabase = database;
            manager.SaveConnectionSetting(connection);
            // The default connection is the one the start-up tests expect the app to open.
            manager.SetDefaultConnection(connection);
            // Making the connection current is awaited synchronously and leaves the database file
            // on disk. TerminateConnection then closes it so the app's own start can open it.
            manager.SetCurrentConnection(connection).Wait();
            manager.TerminateConnection();
        }

        /// <summary>Starts MainActivity, as SplashScreen does, and waits until the app shows a page.</summary>
        private static Page Start()
        {
            // StartActivity runs on the main loop, like every call these tests make into Android
            // or Xamarin.Forms objects.
            MainLoop.Invoke(() => Android.App.Application.Context.StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity))));
            // Polls until Application.Current exists and has a MainPage. A null result after the
            // wait means the app showed nothing.
            return WaitFor<Page>(() => Xamarin.Forms.Application.Current?.MainPage);
        }

        /// <summary>
        /// Calls read on the main loop up to 100 times. Before each try it waits up to 5 s for the
        /// loop to go idle, and after a null result it sleeps 100 ms, so at least about 10 s pass
        /// before it gives up and returns null.
        /// </summary>
        private static T WaitFor<T>(Func<T> read) where T : class
        {
            for (var i = 0; i < 100; i++)
            {
                MainLoop.WaitIdle(TimeSpan.FromSeconds(5));
                var value = MainLoop.Invoke(read);
                if (value != null)
                    return value;
                Thread.Sleep(100);
            }
            return null;
        }

        private string Log()
        {
            // NLog is flushed first so buffered lines are on disk. Then every .log file under the
            // data folder, in any subfolder, is read and concatenated.
            NLog.LogManager.Flush();
            return string.Concat(Directory.GetFiles(_data, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        /// <summary>
        /// Taps the app's icon (SplashScreen), allows what it asks for, answers its dialogs and
        /// the folder picker (with <paramref name="folder"/>), and waits until the app shows a page.
        /// </summary>
        private static Page Launch(string folder = null)
        {
            // The Application object from before the launch. A page only counts once a different
            // Application has been created, so a leftover one from an earlier start is not
            // mistaken for this launch.
            var before = MainLoop.Invoke(() => Xamarin.Forms.Application.Current);
            AndroidDevice.Launch(typeof(SplashScreen).Assembly);
            // Up to 200 rounds of 50 ms. Each round answers at most one prompt, in this order:
            // permissions, then the first button of the newest alert dialog, then a pending
            // activity request, answered with the folder as a file URI. A chain of prompts
            // therefore takes several rounds.
            for (var i = 0; i < 200; i++)
            {
                MainLoop.WaitIdle(TimeSpan.FromSeconds(5));
                if (AndroidDevice.RequestedPermissions != null)
                    AndroidDevice.AnswerPermissions(true);
                else if (AndroidDevice.Dialogs.LastOrDefault() is Android.App.AlertDialog dialog)
                    dialog.Click(dialog.Buttons.First());
                else if (AndroidDevice.RequestedAction != null)
                    AndroidDevice.DeliverActivityResult(Android.App.Result.Ok, new Uri(folder).AbsoluteUri);
                // Reads MainPage only from the new Application. Otherwise it yields null and the
                // loop goes on.
                var page = MainLoop.Invoke(() => Xamarin.Forms.Application.Current != before ? Xamarin.Forms.Application.Current?.MainPage : null);
                if (page != null)
                    return page;
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>From the launcher, through SplashScreen's permission prompts and MainActivity, a clean install shows ConnectionConfigurationPage.</summary>
        [Fact]
        public void WithoutConnection_LauncherShowsConnectionConfigurationPage()
        {
            // Launch gets no folder here, so new Uri(null) would throw if the app opened the
            // folder picker.
            var page = Launch();

            Assert.IsType<ConnectionConfigurationPage>(page);
            // The binding context is read on the main loop to check that the page got its view
            // model.
            Assert.IsType<ConnectionConfigurationPageViewModel>(MainLoop.Invoke(() => page.BindingContext));
        }

        /// <summary>
        /// A legacy install (MasterDatabase.sqlite and its database under Documents/CyvoTro/Database)
        /// is migrated through the folder picker into internal storage, and the app opens the copy on HomePage.
        /// </summary>
        [Fact]
        public void LegacyData_IsMigratedThroughTheFolderPickerAndOpened()
        {
            var files = new AndroidFileManager();
            // The legacy layout is rebuilt under InternalBackupDirectory: a Database folder
            // holding a Plant subfolder for the connection's database.
            var legacy = Path.Combine(files.InternalBackupDirectory, "Database");
            Directory.CreateDirectory(Path.Combine(legacy, "Plant"));
            var manager = new ConnectionManager(files, new EventAggregator());
            var connection = new Connection { Id = Guid.NewGuid(), Name = "Plant", FreedomUrl = "http://127.0.0.1:5999/" };
            connection.Credentials = new ConnectionCredentials { Id = Guid.NewGuid(), ConnectionId = connection.Id, UserName = "ann", Password = "pw" };
            // The database path points into the legacy tree. The final assertion checks that the
            // app rewrote it to lie under InternalDatabaseDirectory.
            var database = new LocalDatabase { Id = Guid.NewGuid(), ConnectionId = connection.Id, Name = "Main", Path = Path.Combine(legacy, "Plant", "Main") };
            connection.LocalDatabases = new List<LocalDatabase> { database };
            connection.SelectedDatabase = database;
            manager.SaveConnectionSetting(connection);
            manager.SetCurrentConnection(connection).Wait();
            manager.TerminateConnection();
            // Clearing the SQLite pools closes pooled handles on the master file so that File.Move
            // can move it.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // With the master store moved out of its usual place, only the copy under the legacy
            // folder remains, which makes the install look legacy.
            File.Move(files.MasterLocalDatabasePath, Path.Combine(legacy, "MasterDatabase.sqlite"));

            // The folder picker is answered with InternalBackupDirectory, the folder that now
            // holds the legacy Database tree.
            var menu = Assert.IsType<MenuPage>(Launch(files.InternalBackupDirectory));

            var detail = (NavigationPage)MainLoop.Invoke(() => menu.Detail);
            Assert.IsType<HomePage>(WaitFor(() => detail.CurrentPage as HomePage));
            Assert.True(File.Exists(files.MasterLocalDatabasePath));
            // The connection manager is taken from the running app's Prism container, not from the
            // test's own, so the path read is the one the app actually opened.
            var opened = MainLoop.Invoke(() => ((Prism.PrismApplicationBase)Xamarin.Forms.Application.Current).Container.Resolve(typeof(IConnectionManager)) as IConnectionManager)
                .CurrentConnectionSetting.SelectedDatabase.Path;
            Assert.Equal(Path.Combine(files.InternalDatabaseDirectory, "Plant", "Main"), opened);
            Assert.True(File.Exists(opened));
        }

        [Fact]
        public void WithSavedValidConnection_ShowsHomePageUnderTheMenu()
        {
            // Start, not Launch: this goes straight to MainActivity with a default connection
            // already saved.
            SaveValidConnection();

            var menu = Assert.IsType<MenuPage>(Start());

            var detail = Assert.IsType<NavigationPage>(MainLoop.Invoke(() => menu.Detail));
            Assert.IsType<HomePage>(WaitFor(() => detail.CurrentPage as HomePage));
            // Titles are read from the menu's view model on the main loop. Home must come first,
            // and the other two only need to be present.
            var items = MainLoop.Invoke(() => ((MenuPageViewModel)menu.BindingContext).MenuItems.Select(m => m.Title).ToList());
            Assert.Equal(AppResources.Home, items.First());
            Assert.Contains(AppResources.DataConnections, items);
            Assert.Contains(AppResources.SmartFlags, items);
        }

        [Fact]
        public void FailedNavigation_IsLoggedAndThePageStays()
        {
            SaveValidConnection();
            var menu = Assert.IsType<MenuPage>(Start());
            var detail = (NavigationPage)MainLoop.Invoke(() => menu.Detail);
            var home = WaitFor(() => detail.CurrentPage as HomePage);

            // NoSuch names a page the app cannot navigate to. The log check below expects the app
            // to have appended Page to the name.
            MainLoop.Invoke(() => ((HomePageViewModel)home.BindingContext).NavigateCommand.Execute("NoSuch"));
            MainLoop.WaitIdle(TimeSpan.FromSeconds(5));

            // The same HomePage instance must still be on top, so the failed navigation left the
            // stack untouched.
            Assert.Same(home, MainLoop.Invoke(() => detail.CurrentPage));
            Assert.Contains("Navigation to NoSuchPage failed", Log());
        }
    }
}
