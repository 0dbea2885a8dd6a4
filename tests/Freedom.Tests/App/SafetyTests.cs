/*
 * Runs end-to-end tests of the safety features against one checked-out app that a shared fixture
 * seeds with safety settings, two ordered safety moments and tracking. Each test reaches UI state
 * through the harness's Invoke, polls for the top dialog with WaitFor and answers it with
 * TapDialogButton. The app and the device's GPS switch outlive a single test, so tests that change
 * database settings or GPS put them back in finally blocks. Tests also close the dialogs they
 * open, so the next test starts with its own dialog on top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Host;
using CyvoTro.Freedom.Controllers.ConditionalMenuItems;
using CyvoTro.Freedom.Controllers.Interval;
using CyvoTro.Freedom.Data.Models.Safety;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Dialog;
using Cyvotro.Common.IO;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>The checked-out plant with safety settings, moments and tracking enabled (timers left off: DisplayInterval 0).</summary>
    public sealed class SafetyApp : IDisposable
    {
        /// <summary>
        /// Tests compare dialog messages against these constants, so they must stay identical to
        /// the Text settings seeded below.
        /// </summary>
        public const string AlarmText = "Alarm: 3 short blasts. Rally at gate 2.";
        public const string IncidentText = "Call 555-0100, then the shift supervisor.";

        /// <summary>
        /// Runs once for the whole test class; every test shares the seeded database and running
        /// app built here.
        /// </summary>
        public SafetyApp()
        {
            // The device (its GPS switch) is shared by the test classes.
            AndroidDevice.SetGpsEnabled(true);
            // The callback fills the database before the app starts, so the settings are already
            // present when the app first reads them.
            App = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("Safety - AlarmCodes/RallyPoints", "Enabled", "True", "bool");
                db.AddSetting("Safety - AlarmCodes/RallyPoints", "Text", AlarmText);
                db.AddSetting("Safety - Incident Response", "Enabled", "True", "bool");
                db.AddSetting("Safety - Incident Response", "Text", IncidentText);
                db.AddSetting("Safety - Safety Moment", "Enabled", "True", "bool");
                // Zero keeps the moment from firing on its own timer; the tests call PerformAction
                // themselves instead.
                db.AddSetting("Safety - Safety Moment", "DisplayInterval", "0", "int");
                db.AddSetting("Safety - Safety Moment", "AllowReportingIssues", "True", "bool");
                db.AddSetting("Safety - Weather Stress", "Enabled", "True", "bool");
                db.AddSetting("Safety - Weather Stress", "HeatStressEnabled", "True", "bool");
                db.AddSetting("Safety - Weather Stress", "HeatStressText", "Drink water every 20 minutes.");
                db.AddSetting("Safety - Weather Stress", "WindChillEnabled", "True", "bool");
                db.AddSetting("Safety - Weather Stress", "WindChillText", "Cover exposed skin.");
                db.AddSetting("CMM", "TrackingDataEnabled", "True", "bool");
                // Order decides which moment shows first: the moment test expects Order 1's text
                // on the first run and Order 2's on the second.
                db.Run(d => d.SafetyAwarenessMoments.InsertAllAsync(new List<SafetyAwarenessMoment>
                {
                    new SafetyAwarenessMoment { Id = Guid.NewGuid(), Order = 1, Text = "Lift with your legs." },
                    new SafetyAwarenessMoment { Id = Guid.NewGuid(), Order = 2, Text = "Watch your step on grating." }
                }));
            });
        }

        public AppHarness App { get; }

        /// <summary>
        /// Disposes the shared app once, after the last test in the class has run.
        /// </summary>
        public void Dispose() => App.Dispose();
    }

    /// <summary>Safety menu items, the timed safety dialogs, tracking, location enforcement, crash logging.</summary>
    [Collection("Android device")]
    public sealed class SafetyTests : IClassFixture<SafetyApp>
    {
        private readonly AppHarness _app;

        public SafetyTests(SafetyApp fixture)
        {
            // Keeps only the app; the fixture itself holds no other state the tests need.
            _app = fixture.App;
        }

        /// <summary>The conditional menu item opens an OK dialog with the configured text.</summary>
        [Theory]
        [InlineData("AlarmCodesRallyPoints", SafetyApp.AlarmText)]
        [InlineData("IncidentResponse", SafetyApp.IncidentText)]
        public void ConditionalMenuItem_ShowsItsText(string resource, string text)
        {
            // AppResources titles are static properties, so GetValue takes null, and the theory
            // passes the property name rather than the localized title.
            var title = (string)typeof(AppResources).GetProperty(resource).GetValue(null);
            // The menu view model is read through Invoke because it belongs to the main page,
            // which lives on the UI thread.
            var menu = _app.Invoke(() => (MenuPageViewModel)Xamarin.Forms.Application.Current.MainPage.BindingContext);
            var item = _app.Invoke(() => menu.MenuItems.Single(m => m.Title == title));

            // Selecting the item is what opens the dialog; no command is called directly.
            _app.Invoke(() => menu.SelectedMenuItem = item);

            var dialog = _app.WaitFor(() => _app.TopDialog as SimpleDialogViewModel);
            Assert.Equal((title, text), (dialog.Title, dialog.Message));
            // Closing the dialog matters because a leftover dialog would be the TopDialog the next
            // test sees.
            Assert.True(_app.TapDialogButton("Ok"));
            Assert.True(_app.WaitFor(() => _app.TopDialog == null));
        }

        /// <summary>The item shows only when enabled and its text is not blank.</summary>
        [Theory]
        [InlineData("True", "  ")]
        [InlineData("False", "Text")]
        public void ConditionalMenuItem_HiddenWhenDisabledOrTextBlank(string enabled, string text)
        {
            var db = _app.Database;
            const string primary = "Safety - Incident Response";
            // The try/finally restores the seeded Enabled and Text values, since the other tests
            // in the class share this database.
            try
            {
                db.Execute("UPDATE SimpleSetting SET Value = $v WHERE PrimaryName = $p AND SecondaryName = 'Enabled'", ("$v", enabled), ("$p", primary));
                db.Execute("UPDATE SimpleSetting SET Value = $v WHERE PrimaryName = $p AND SecondaryName = 'Text'", ("$v", text), ("$p", primary));
                // Both cases must hide the item: "True" with whitespace-only text, and "False"
                // with real text.
                Assert.False(_app.Invoke(() => _app.Resolve<IEnumerable<IConditionalMenuItem>>().OfType<IncidentResponse>().Single().IsEnabled));
            }
            finally
            {
                db.Execute("UPDATE SimpleSetting SET Value = 'True' WHERE PrimaryName = $p AND SecondaryName = 'Enabled'", ("$p", primary));
                db.Execute("UPDATE SimpleSetting SET Value = $v WHERE PrimaryName = $p AND SecondaryName = 'Text'", ("$v", SafetyApp.IncidentText), ("$p", primary));
            }
        }

        /// <summary>The interval's safety moment; "Report issue" stores the tech's issue; the next run shows the next moment.</summary>
        [Fact]
        public void SafetyMoment_ReportIssueStoresIt_NextRunShowsNextMoment()
        {
            var task = _app.Invoke(() => _app.Resolve<IEnumerable<IIntervalTask>>().OfType<SafetyMomentTask>().Single());
            // The result of PerformAction is discarded and not awaited; the test waits for its
            // dialog instead.
            _app.Invoke(() => { _ = task.PerformAction(); });

            var moment = _app.WaitFor(() => _app.TopDialog as SimpleDialogViewModel);
            // With two seeded moments, the first run must show the Order 1 text.
            Assert.Equal((AppResources.SafetyMoment, "Lift with your legs."), (moment.Title, moment.Message));
            // Tapping "Report issue" replaces the moment dialog with a text-entry dialog.
            Assert.True(_app.TapDialogButton(AppResources.ReportIssue));
            var entry = _app.WaitFor(() => _app.TopDialog as TextEntryDialogViewModel);
            _app.Invoke(() =>
            {
                entry.Text = "Loose grating at V-100";
                // OK submits the entered text, which should end up as a ReportedSafetyIssue row.
                entry.OkCommand.Execute();
            });
            // The row is polled for because it is written asynchronously after OK; it must carry
            // the seeded tech's id.
            var issues = _app.WaitFor(() => _app.Database.Query("SELECT ChateauUserId, Issue FROM ReportedSafetyIssue", r => (r.GetGuid(0), r.GetString(1))).FirstOrDefault());
            Assert.Equal((SeedDatabase.AnnId, "Loose grating at V-100"), issues);

            // The second run must move on to the Order 2 moment, not repeat the first one.
            _app.Invoke(() => { _ = task.PerformAction(); });
            moment = _app.WaitFor(() => _app.TopDialog as SimpleDialogViewModel);
            Assert.Equal("Watch your step on grating.", moment.Message);
            Assert.True(_app.TapDialogButton(AppResources.Ok));
        }

        /// <summary>The weather task shows heat stress, then wind chill.</summary>
        [Fact]
        public void WeatherStress_ShowsHeatThenWindChill()
        {
            var task = _app.Invoke(() => _app.Resolve<IEnumerable<IIntervalTask>>().OfType<WeatherStressTask>().Single());
            // One PerformAction call should show two dialogs in turn, the second only after the
            // first is closed.
            _app.Invoke(() => { _ = task.PerformAction(); });

            var shown = new List<(string, string)>();
            // Each pass records the top dialog and taps Ok, which is what lets the next dialog
            // appear.
            for (var i = 0; i < 2; i++)
            {
                var dialog = _app.WaitFor(() => _app.TopDialog as SimpleDialogViewModel);
                Assert.NotNull(dialog);
                shown.Add((dialog.Title, dialog.Message));
                Assert.True(_app.TapDialogButton("Ok"));
            }
            // The comparison is ordered, so wind chill showing before heat stress fails the test.
            Assert.Equal(new[] { (AppResources.HeatStress, "Drink water every 20 minutes."), (AppResources.WindChill, "Cover exposed skin.") }, shown);
        }

        /// <summary>With a fresh fix, the tracking loop's next round (every 120 s) stores a TrackingData row for ann.</summary>
        [Fact]
        public void Tracking_RecordsTheTechsFix()
        {
            // 150 s covers one full 120 s tracking round plus some margin.
            var deadline = DateTime.UtcNow.AddSeconds(150);
            List<(Guid, double, double)> rows;
            do
            {
                // The fix is set again on every pass so it is still fresh whenever the tracking
                // round happens to run.
                AndroidDevice.SetLocation(29.7612, -95.3701, 4);
                // Polls every 2 s and stops at the first stored row or at the deadline.
                Thread.Sleep(2000);
                rows = _app.Database.Query("SELECT TechId, Latitude, Longitude FROM TrackingData", r => (r.GetGuid(0), r.GetDouble(1), r.GetDouble(2)));
            }
            while (rows.Count == 0 && DateTime.UtcNow < deadline);

            // Contains rather than Equal, because the loop may end with more than one row.
            Assert.Contains((SeedDatabase.AnnId, 29.7612, -95.3701), rows);
        }

        /// <summary>GPS off shows the blocking EnableLocationDialog and "No GPS"; GPS on closes it.</summary>
        [Fact]
        public void GpsOff_ShowsEnableLocationDialogUntilGpsIsOn()
        {
            // The title bar is captured before GPS is switched off so its text can be checked
            // while the dialog is up.
            var titleBar = TitleBar();
            try
            {
                AndroidDevice.SetGpsEnabled(false);
                var dialog = _app.WaitFor(() => _app.TopDialog as EnableLocationDialogViewModel);
                Assert.Equal("You must enable Location Services to use Freedom.", dialog.Package.MessageTop);
                Assert.Equal(AppResources.NoGPS, _app.Invoke(() => titleBar.GpsStatusText));
            }
            finally
            {
                // GPS is switched back on even if the asserts fail, because the device is shared
                // by the test classes.
                AndroidDevice.SetGpsEnabled(true);
            }
            // Checks the popup stack directly, because the dialog must be gone, not merely covered
            // by another one.
            Assert.True(_app.WaitFor(() => !PopupNavigation.Instance.PopupStack.Any(p => p.Content?.BindingContext is EnableLocationDialogViewModel)));
        }

        /// <summary>The title bar's GPS quality text follows the fix's accuracy (feet bands 15/50/150).</summary>
        [Theory]
        [InlineData(3f, "GPSGreat")]
        [InlineData(10f, "GPSGood")]
        [InlineData(20f, "GPSWeak")]
        [InlineData(60f, "NoGPS")]
        public void GpsQualityText_FollowsAccuracy(float metres, string resource)
        {
            var titleBar = TitleBar();
            // A 3 m fix first gives every case the same starting point. Example in feet: 3 m is
            // about 9.8 ft (Great), 10 m about 32.8 ft (Good), 20 m about 65.6 ft (Weak), 60 m
            // about 197 ft (NoGPS).
            AndroidDevice.SetLocation(29.7612, -95.3701, 3);
            AndroidDevice.SetLocation(29.7612, -95.3701, metres);
            // Waits for the app to process the second fix before reading the text.
            _app.WaitIdle();

            Assert.Equal(typeof(AppResources).GetProperty(resource).GetValue(null), _app.Invoke(() => titleBar.GpsStatusText));
        }

        /// <summary>An exception escaping main-thread work is logged to the tech's daily log file and shown as "Unexpected Error".</summary>
        [Fact]
        public void UnhandledException_IsLoggedAndShown()
        {
            // The exception is thrown inside work posted to the main loop, so it escapes that work
            // rather than the test.
            MainLoop.Post(() => throw new InvalidOperationException("Sensor went away"));

            var dialog = _app.WaitFor(() => _app.TopDialog as SimpleDialogViewModel);
            Assert.Equal("Unexpected Error", dialog.Title);
            Assert.Contains("Sensor went away", dialog.Message);
            // Taps Ok until no simple dialog is left, however many the error produced.
            while (_app.TopDialog is SimpleDialogViewModel)
            {
                Assert.True(_app.TapDialogButton("Ok"));
            }
            _app.Log();
            var logDirectory = _app.Invoke(() => _app.Resolve<IFileManager>().LogDirectory);
            // The file name is built from the local date, so it matches the file the app writes
            // that day.
            var file = Path.Combine(logDirectory, $"{DateTime.Now:yyyyMMdd}_AnnLee__Chateau_Mobile.log");
            // FileShare.ReadWrite lets the test open the log even while the app still holds it
            // open for writing.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.Contains("Sensor went away", reader.ReadToEnd());
        }

        /// <summary>The view model of the title bar HomePage shows (its NavigationPage.TitleView).</summary>
        private TitleBarViewModel TitleBar() => _app.Invoke(() => (TitleBarViewModel)NavigationPage.GetTitleView(_app.CurrentPage).BindingContext);
    }
}
