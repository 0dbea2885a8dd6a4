using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Dialog;
using CyvoTro.Freedom.Views;
using Cyvotro.Common.IO;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>
    /// Another database picked and checked out, check in (sync up), daily tech sign-off,
    /// versions, the app update check, manual and automatic backups; each on an app with Plant1
    /// checked out from the back-office stand-in.
    /// </summary>
    [Collection("Android device")]
    public sealed class SyncTests
    {
        private static LocalDatabase Selected(AppHarness app) =>
            app.Invoke(() => app.Resolve<IConnectionManager>().CurrentConnectionSetting.SelectedDatabase);

        /// <summary>SyncPage with ann selected, Sync tapped; returns the page's view model.</summary>
        private static SyncPageViewModel TapSync(AppHarness app, Action before = null)
        {
            app.Navigate("SyncPage");
            var sync = app.WaitFor(() => app.CurrentPage?.BindingContext as SyncPageViewModel, 20);
            Assert.True(app.WaitFor(() => sync.SelectedTech?.Id == SeedDatabase.AnnId, 20));
            before?.Invoke();
            app.Invoke(() => sync.SyncCommand.Execute(null));
            return sync;
        }

        /// <summary>Waits for the sync dialog to finish and taps Done.</summary>
        private static SyncProgressDialogViewModel FinishSync(AppHarness app)
        {
            var dialog = app.WaitFor(() => app.TopDialog as SyncProgressDialogViewModel, 20);
            Assert.NotNull(dialog);
            Assert.True(app.WaitFor(() => dialog.IsDone, 60));
            app.Invoke(() => dialog.DoneCommand.Execute(null));
            return dialog;
        }

        /// <summary>Picks <paramref name="choice"/> in the open ChoiceDialog titled <paramref name="title"/>.</summary>
        private static void Choose(AppHarness app, string title, string choice)
        {
            var dialog = app.WaitFor(() => app.TopDialog is ChoiceDialogViewModel c && c.Title == title ? c : null, 20);
            Assert.True(dialog != null, $"no choice {title}; dialog {app.TopDialog}");
            Assert.Contains(choice, app.Invoke(() => dialog.Choices.ToList()));
            app.Invoke(() => dialog.SelectedChoice = choice);
            app.WaitIdle();
        }

        /// <summary>A stroke on the signature pad of the open SignatureDialog, then its Confirm.</summary>
        private static void Sign(AppHarness app)
        {
            Assert.NotNull(app.WaitFor(() => app.TopDialog as SignatureDialogViewModel, 20));
            app.Invoke(() => AppHarness.Descendants(app.TopDialogView).OfType<SignaturePadView>().Single()
                .AddStroke(new[] { new Point(10, 40), new Point(40, 10), new Point(70, 40) }));
            Assert.True(app.WaitFor(() => ((SignatureDialogViewModel)app.TopDialog).Signature != null));
            Assert.True(app.TapDialogButton(AppResources.Confirm));
        }

        private static List<TechSignoff> SignOffs(SeedDatabase database)
        {
            List<TechSignoff> rows = null;
            database.Run(async db => rows = await db.TechSignOffs.GetAllAsync());
            return rows;
        }

        /// <summary>
        /// Check In prepares, backs up and uploads the database and its logs; the server's file
        /// is replaced by the cleaned copy and its check-out cleared; the app's database is checked in.
        /// </summary>
        [Fact]
        public void CheckIn_UploadsTheCleanedDatabaseAndClearsTheCheckOut()
        {
            // As the back office serves them: components not new.
            using var app = AppHarness.StartCheckedOut(db => db.Execute("UPDATE Component SET IsNew = 0"));
            var checkedOutId = Selected(app).CheckedOutId;

            TapSync(app);
            var dialog = FinishSync(app);

            Assert.All(dialog.Steps, s => Assert.True(s.IsDone, s.Name + ": " + s.Status));
            Assert.Equal(3, dialog.Steps.Count);
            Assert.True(app.WaitFor(() => app.CurrentPage is HomePage && app.TopDialog == null, 20));
            Assert.False(Selected(app).CheckedOut);
            Assert.Null(Selected(app).CheckedOutId);
            var master = new SeedDatabase(app.Resolve<IFileManager>().MasterLocalDatabasePath);
            Assert.Equal(1L, master.Scalar("SELECT count(*) FROM LocalDatabase WHERE Name = $n AND CheckedOut = 0 AND CheckedOutId IS NULL",
                ("$n", SeedDatabase.DatabaseName)));
            // The uploaded copy: reference data (tours, unchanged components) removed, the file in place.
            Assert.Equal(0L, app.ServerDatabase.Scalar("SELECT count(*) FROM Tour"));
            Assert.Equal(0L, app.ServerDatabase.Scalar("SELECT count(*) FROM Component"));
            using (var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.ServerDirectory, "state.json"))))
            {
                var plant = state.RootElement.GetProperty("databases").GetProperty(SeedDatabase.DatabaseName);
                Assert.Equal(JsonValueKind.Null, plant.GetProperty("checkedOutTo").ValueKind);
                // The 40-byte hash sent with the upload is the SHA-1 (hex) of the file uploaded.
                using var sha1 = System.Security.Cryptography.SHA1.Create();
                Assert.Equal(Convert.ToHexString(sha1.ComputeHash(File.ReadAllBytes(app.ServerDatabase.Path))).ToLowerInvariant(),
                    System.Text.Encoding.ASCII.GetString(Convert.FromHexString(plant.GetProperty("lastUploadHash").GetString())));
            }
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(app.ServerDirectory, "logs", SeedDatabase.DatabaseName), "*.log"));
            var backup = Path.Combine(app.Resolve<IFileManager>().InternalBackupDirectory, "SyncBackup", "Plant", SeedDatabase.DatabaseName,
                $"{DateTime.Now:yyyy_MM_dd}_{checkedOutId}.zip");
            Assert.True(File.Exists(backup), backup);
            Assert.DoesNotContain("Error applying patch", app.Log());
        }

        /// <summary>Picks the database named <paramref name="name"/> in HomePage's database picker, as a tap does.</summary>
        private static void PickDatabase(AppHarness app, string name)
        {
            var picker = app.WaitFor(() => app.CurrentPage is HomePage page && app.TopDialog == null
                ? AppHarness.Descendants(page).OfType<Picker>().SingleOrDefault(p => p.Items.Contains(name)) : null, 20);
            app.Invoke(() => picker.SelectedIndex = picker.Items.IndexOf(name));
        }

        private static string TourName(AppHarness app) =>
            app.Invoke(() => app.Resolve<CyvoTro.Freedom.Data.IDatabaseProvider>().GetMobileDatabase().Tours.GetAll().Single().Name);

        /// <summary>
        /// Another database with a check-out: the other database, picked on HomePage, is opened (its own technicians:
        /// none yet); its check-out downloads into its file, which tours then read; picking back reopens Plant1.
        /// </summary>
        [Fact]
        public void PickAnotherDatabase_OpensIt_CheckOutAndToursUseIt_PickingBackReopensTheFirst()
        {
            using var app = AppHarness.StartCheckedOut(db =>
                SeedDatabase.Create(Path.Combine(Path.GetDirectoryName(db.Path), "Plant2.sqlite")).Execute("UPDATE Tour SET Name = 'Tour 2'"));
            app.Navigate("SyncPage");
            var sync = app.WaitFor(() => app.CurrentPage?.BindingContext as SyncPageViewModel, 20);
            app.Invoke(() => sync.RefreshDatabasesCommand.Execute(null));
            Assert.True(app.WaitFor(() => sync.Databases?.Count == 2, 20));
            app.Navigate("HomePage");

            PickDatabase(app, "Plant2");
            Assert.Empty(app.Invoke(() => ((HomePageViewModel)app.CurrentPage.BindingContext).Technicians));
            TapSync(app);
            FinishSync(app);
            Assert.Equal("Plant2", Selected(app).Name);
            Assert.True(Selected(app).CheckedOut);
            Assert.Equal("Tour 2", TourName(app));

            PickDatabase(app, SeedDatabase.DatabaseName);
            Assert.Equal("Tour A", TourName(app));
            Assert.Equal(SeedDatabase.AnnId, Assert.Single(app.Invoke(() => ((HomePageViewModel)app.CurrentPage.BindingContext).Technicians)).Id);
        }

        /// <summary>Taps the refresh beside SyncPage's database picker, as the host's tap does.</summary>
        private static void TapRefreshDatabases(AppHarness app, SyncPageViewModel sync)
        {
            var page = app.CurrentPage;
            app.Invoke(() =>
            {
                var image = AppHarness.Descendants(page).OfType<View>().Single(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(g => g.Command == sync.RefreshDatabasesCommand));
                image.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(image);
            });
        }

        /// <summary>
        /// The back-office no longer lists the open database; the refresh selects the other one and
        /// the app reads that file (no tours yet), not the dropped one.
        /// </summary>
        [Fact]
        public void RefreshDropsTheOpenDatabase_OpensTheOneItSelects()
        {
            using var app = AppHarness.StartCheckedOut(db => SeedDatabase.Create(Path.Combine(Path.GetDirectoryName(db.Path), "Plant2.sqlite")));
            app.Navigate("SyncPage");
            var sync = app.WaitFor(() => app.CurrentPage?.BindingContext as SyncPageViewModel, 20);
            TapRefreshDatabases(app, sync);
            Assert.True(app.WaitFor(() => sync.Databases?.Count == 2, 20));

            File.Delete(app.ServerDatabase.Path);
            TapRefreshDatabases(app, sync);
            Assert.True(app.WaitFor(() => app.Toasts.Count(t => t == AppResources.DatabaseListRefreshed) == 2, 20));
            Assert.Single(sync.Databases);
            Assert.Equal("Plant2", Selected(app).Name);
            Assert.Empty(app.Invoke(() => app.Resolve<CyvoTro.Freedom.Data.IDatabaseProvider>().GetMobileDatabase().Tours.GetAll()));
        }

        /// <summary>
        /// Tech Signoff on HomePage (CMM/EnableTechSignoff) stores ann's signature as a
        /// TechSignoff row.
        /// </summary>
        [Fact]
        public void TechSignoff_StoresTheSignature()
        {
            using var app = AppHarness.StartCheckedOut(db => db.AddSetting("CMM", "EnableTechSignoff", "True", "bool"));
            var home = (HomePageViewModel)app.Invoke(() => app.CurrentPage.BindingContext);
            Assert.True(app.WaitFor(() => home.IsTechSignoffEnabled));

            app.Invoke(() => home.TechSignoffCommand.Execute(null));
            Sign(app);

            var signoff = app.WaitFor(() => SignOffs(app.Database).SingleOrDefault());
            Assert.Equal(SeedDatabase.AnnId, signoff.TechId);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, signoff.Signature.Take(4));
        }

        /// <summary>
        /// With CMM/WorkPerformedEnabled and CMM/EnableTechSignoff and no sign-off yet, Check In first
        /// asks what work was done and for ann's sign-off; both rows go up with the database.
        /// </summary>
        [Fact]
        public void CheckIn_AsksForWorkPerformedAndSignoff_AndUploadsThem()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("CMM", "WorkPerformedEnabled", "True", "bool");
                db.AddSetting("CMM", "EnableTechSignoff", "True", "bool");
            });
            var routine = app.Database.Lookup("WorkPerformed", "Routine");

            TapSync(app);
            Choose(app, AppResources.WorkPerformed, "Routine");
            Choose(app, AppResources.NoTechnicianSignoffs, AppResources.OkLetMeTakeCareOfThat);
            Sign(app);
            FinishSync(app);

            Assert.False(Selected(app).CheckedOut);
            var server = app.ServerDatabase;
            Assert.Equal(1L, server.Scalar("SELECT count(*) FROM WorkPerformed WHERE upper(TechId) = upper($t) AND upper(WorkPerformedId) = upper($w)",
                ("$t", SeedDatabase.AnnId.ToString()), ("$w", routine.ToString())));
            Assert.Equal(SeedDatabase.AnnId, Assert.Single(SignOffs(server)).TechId);
        }

        /// <summary>
        /// An upload the server refuses (no such check-out) fails the step: the database stays
        /// checked out, the server's copy is untouched and Done leaves the user on SyncPage.
        /// </summary>
        [Fact]
        public void CheckIn_RefusedUpload_LeavesTheDatabaseCheckedOut()
        {
            using var app = AppHarness.StartCheckedOut();
            app.Invoke(() => Selected(app).CheckedOutId = Guid.NewGuid());

            TapSync(app);
            var dialog = FinishSync(app);

            Assert.True(dialog.Steps.First().IsError);
            Assert.True(Selected(app).CheckedOut);
            Assert.Equal(1L, app.ServerDatabase.Scalar("SELECT count(*) FROM Tour"));
            Assert.True(app.WaitFor(() => app.CurrentPage is SyncPage && app.TopDialog == null));
            // The local database was reopened after the failed upload.
            Assert.NotNull(app.Invoke(() => app.Resolve<CyvoTro.Freedom.Data.IDatabaseProvider>().GetMobileDatabase()));
        }

        /// <summary>The versions dialog lists the app's version and the database's "version" settings.</summary>
        [Fact]
        public void ShowVersions_ListsTheAppAndDatabaseVersions()
        {
            using var app = AppHarness.StartCheckedOut(db => db.AddSetting("Freedom DB", "version", "3.2.1"));
            var home = (HomePageViewModel)app.Invoke(() => app.CurrentPage.BindingContext);
            Assert.NotNull(app.WaitFor(() => home.Version));

            app.Invoke(() => home.ShowVersionsCommand.Execute(null));

            var dialog = app.WaitFor(() => app.TopDialog as SimpleDialogViewModel);
            Assert.Equal("Versions", dialog.Title);
            Assert.Equal($"Freedom: {home.Version}\nFreedom DB: 3.2.1", dialog.Message);
        }

        /// <summary>
        /// The store page cannot be reached here, so HomePage shows no update prompt; a
        /// major/minor update, once found, blocks Check Out, and Update opens the download page.
        /// </summary>
        [Fact]
        public void UpdateCheck_Unreachable_NoPrompt_FoundUpdateBlocksCheckOut()
        {
            using var app = AppHarness.StartCheckedOut();
            TapSync(app);
            FinishSync(app);
            Assert.True(app.WaitFor(() => app.CurrentPage is HomePage && app.TopDialog == null, 20));
            Assert.False(HomePageViewModel.HasMajorMinorUpdateAvailable);

            var opened = new List<string>();
            var report = Xamarin.Essentials.Browser.Report;
            Xamarin.Essentials.Browser.Report = opened.Add;
            try
            {
                TapSync(app, () => HomePageViewModel.HasMajorMinorUpdateAvailable = true);
                var dialog = app.WaitFor(() => app.TopDialog as SimpleDialogViewModel);
                Assert.Equal(AppResources.VersionError, dialog?.Title);
                Assert.True(app.TapDialogButton(AppResources.Update));
            }
            finally
            {
                HomePageViewModel.HasMajorMinorUpdateAvailable = false;
                Xamarin.Essentials.Browser.Report = report;
            }

            Assert.Contains("https://downloads.example/", Assert.Single(opened));
            Assert.False(Selected(app).CheckedOut);
        }

        /// <summary>
        /// Backup to SD card zips the master database and the checked-out database to
        /// ManualBackup on the card, or to the local backup folder when no card is in.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BackupToSdCard_ZipsMasterAndDatabase(bool cardIn)
        {
            using var app = AppHarness.StartCheckedOut();
            if (cardIn)
            {
                Directory.CreateDirectory(Path.Combine(app.DataDirectory, "sdcard"));
            }
            var files = app.Resolve<IFileManager>();
            var menu = (CyvoTro.Freedom.ViewModels.Core.MenuPageViewModel)app.Invoke(() => Xamarin.Forms.Application.Current.MainPage.BindingContext);
            var item = app.Invoke(() => menu.MenuItems.Single(m => m.Title == char.ToUpper(AppResources.BackupToSDCard[0]) + AppResources.BackupToSDCard.Substring(1)));

            app.Invoke(() => menu.SelectedMenuItem = item);

            Assert.True(app.WaitFor(() => app.Toasts.Contains(AppResources.BackupComplete)));
            var root = Path.Combine(cardIn ? files.ExternalBackupDirectory : files.InternalBackupDirectory, "ManualBackup");
            Assert.Single(Directory.GetFiles(root, "MasterDatabase.zip", SearchOption.AllDirectories));
            var backup = Assert.Single(Directory.GetFiles(Path.Combine(root, "Plant", SeedDatabase.DatabaseName)));
            Assert.EndsWith($"_{Selected(app).CheckedOutId}.zip", backup);
            using var zip = System.IO.Compression.ZipFile.OpenRead(backup);
            Assert.Equal(SeedDatabase.DatabaseName, Assert.Single(zip.Entries).Name);
            Assert.Equal(cardIn, !Directory.Exists(Path.Combine(files.InternalBackupDirectory, "ManualBackup")));
        }

        /// <summary>
        /// The automatic backup loop is the app's one BackupService, started with HomePage
        /// and not again on later HomePage visits (its 15-minute wait is not run here).
        /// </summary>
        [Fact]
        public void AutoBackup_StartsOnceWithHomePage()
        {
            // HomePage has been shown twice: at start and after the check-out.
            using var app = AppHarness.StartCheckedOut();

            var started = app.Invoke(() => app.Resolve<IEnumerable<IInstantiateOnStart>>().OfType<IBackupService>().ToList());
            Assert.Same(app.Resolve<IBackupService>(), Assert.Single(started));
            Assert.Single(app.Log().Split('\n').Where(l => l.Contains("Automatic back up of databases started. Interval is 15 minutes.")));
        }
    }
}
